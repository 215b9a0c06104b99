// The web part's cards: the users sorted by the property of display name sortKey (numbers and dates
// by value, the rest by text), each card a div holding the rendered template.
function getCardsString(template, users, sortKey, ascending) {
    var p = template.property(sortKey), syntax = p ? p.Syntax : Template.syntax.String, html = '', i;
    var key = function (user) {
        var v = template.value(user, sortKey);
        if (syntax == Template.syntax.Int || syntax == Template.syntax.Number) return parseFloat(v) || 0;
        if (syntax == Template.syntax.DateTime) return Date.parse(v) || 0;
        return v.toLowerCase();
    };
    var sorted = users.slice().sort(function (a, b) {
        var x = key(a), y = key(b);
        return (x < y ? -1 : x > y ? 1 : 0) * (ascending ? 1 : -1);
    });
    for (i = 0; i < sorted.length; i++)
        html += '<div class="harepoint-business-card">' + template.render(sorted[i]) + '</div>';
    return html;
}

if (this.jQuery) (function ($) {
    // Scales a picture down to its max-width and max-height, keeping its proportions.
    $.fn.ensureMaxSize = function () {
        return this.each(function () {
            var scale = Math.min(1, parseInt($(this).css('max-width'), 10) / this.width || 1, parseInt($(this).css('max-height'), 10) / this.height || 1);
            if (scale < 1) {
                this.height = Math.floor(this.height * scale);
                this.width = Math.floor(this.width * scale);
            }
        });
    };
    // .load(handler) binds the load event, as in jQuery 1.7; later versions load a URL instead.
    var load = $.fn.load;
    $.fn.load = function (handler) {
        return typeof handler == 'function' ? this.bind('load', handler) : load.apply(this, arguments);
    };
})(this.jQuery);
