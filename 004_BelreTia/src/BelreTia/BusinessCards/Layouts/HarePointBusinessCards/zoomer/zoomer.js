// Shows a card's photo enlarged (at its own size, at least twice as large as on the card) while the
// pointer is on it.
var zoomer = {
    addZoomCollection: function (images) {
        for (var i = 0; i < images.length; i++) {
            images[i].onmouseover = zoomer.show;
            images[i].onmouseout = zoomer.hide;
        }
    },
    show: function () {
        var box = this.getBoundingClientRect(), big = document.createElement('img');
        zoomer.hide();
        big.src = this.src;
        big.width = Math.max(this.naturalWidth, 2 * this.width);
        big.style.cssText = 'position: absolute; z-index: 1000; pointer-events: none; border: 1px solid gray; background: white; left: '
            + (box.left + window.pageXOffset) + 'px; top: ' + (box.top + window.pageYOffset) + 'px';
        document.body.appendChild(zoomer.image = big);
    },
    hide: function () {
        if (zoomer.image) document.body.removeChild(zoomer.image);
        zoomer.image = null;
    }
};
