// The page functions of the settings pages, the web part's editor control and the property field
// control. The pages' own variables (adProperties, spProperties, patterns) come from the server;
// the fields are found by their server IDs, the end of their client IDs.
function settingsField(name) {
    return document.querySelector('[id="' + name + '"], [id$="_' + name + '"]');
}

// Puts the expression picked in a template box's drop-down at the box's cursor
// (InputFormTextBoxWithTemplates gives the two the same class).
function insertTemplate(cssClass) {
    var all = document.getElementsByClassName(cssClass), list, box, i, token, start;
    for (i = 0; i < all.length; i++) {
        if (all[i].tagName == 'SELECT') list = all[i];
        else if (/^(TEXTAREA|INPUT)$/.test(all[i].tagName)) box = all[i];
    }
    if (!list || !box || list.selectedIndex < 1) return;
    token = list.options[list.selectedIndex].text;
    start = box.selectionStart;
    box.value = box.value.substring(0, start) + token + box.value.substring(box.selectionEnd);
    box.focus();
    box.selectionStart = box.selectionEnd = start + token.length;
    list.selectedIndex = 0;
}

// The property field control: shows one list and hides the other.
function switchLists(showId, hideId) {
    document.getElementById(showId).style.display = '';
    document.getElementById(hideId).style.display = 'none';
}

// The size boxes' validators (CustomValidator.ClientValidationFunction): a whole number.
function settingsWholeNumber(source, args) {
    args.IsValid = /^\s*\d+\s*$/.test(args.Value);
}

function viewPropertyList(url) {
    window.open(url, '_blank');
    return false;
}

// Fills the template, border and size fields from the pattern picked (patterns[value]).
function applyPattern() {
    var t = patterns[this.value], card = settingsSize(t.Size.CardSize), photo = settingsSize(t.Size.PhotoSize);
    var values = { htmlCardTemplate: t.Text, txtBorderWidth: t.Border.Width, txtCardMargin: t.Size.CardMargin, txtCardPadding: t.Size.CardPadding,
        txtCardWidth: card[0], txtCardHeight: card[1], txtPhotoWidth: photo[0], txtPhotoHeight: photo[1] };
    for (var name in values) settingsField(name).value = values[name];
    settingsSelect(settingsField('lstBorderStyle'), t.Border.Style);
    settingsSelect(settingsField('lstBorderColor'), t.Border.Color);
}

// A System.Drawing.Size as Json.NET writes it ("300, 300") or as an object.
function settingsSize(size) {
    return typeof size == 'string' ? size.split(/\D+/) : [size.Width, size.Height];
}

// Selects the option of that value, or of that enum name (the text without spaces).
function settingsSelect(list, value) {
    for (var i = 0; i < list.options.length; i++)
        if (list.options[i].value == String(value) || list.options[i].text.replace(/ /g, '') == value) list.selectedIndex = i;
}

// Draws the template in previewDiv with the border and sizes set, each property showing its
// display name (dates, links and pictures left empty).
function showPreview() {
    var div = settingsField('previewDiv'), box = settingsField('htmlCardTemplate'), style = settingsField('lstBorderStyle'), color = settingsField('lstBorderColor');
    if (!div || !box || !style || typeof adProperties == 'undefined') return;
    var user = { login: '', ad: {}, sp: {} }, px = function (name) { return (parseInt(settingsField(name).value, 10) || 0) + 'px'; };
    var sample = function (properties, values, ad) {
        for (var name in properties) {
            var p = properties[name];
            if (p.Syntax != Template.syntax.DateTime && p.Syntax != Template.syntax.Url && p.Syntax != Template.syntax.Binary)
                values[ad ? p.InternalName.toLowerCase() : p.InternalName] = p.DisplayName;
        }
    };
    sample(adProperties, user.ad, true);
    sample(spProperties, user.sp, false);
    div.innerHTML = '<style>.harepoint-business-card-picture { max-width: ' + px('txtPhotoWidth') + '; max-height: ' + px('txtPhotoHeight') + '; }</style>'
        + '<div style="overflow: auto; width: ' + px('txtCardWidth') + '; height: ' + px('txtCardHeight') + '; padding: ' + px('txtCardPadding')
        + '; border: ' + px('txtBorderWidth') + ' ' + style.options[style.selectedIndex].text.toLowerCase() + ' ' + color.options[color.selectedIndex].getAttribute('rgb') + '">'
        + new Template(box.value, adProperties, spProperties).render(user) + '</div>';
}

// Each Inherit check box shows the parent's values (the second set) and hides this level's (the
// first, the size boxes with their validators), or the other way round.
var settingsInheritSwitches = {
    chkInheritIncluded: ['includedCell', 'includedInheritedCell'],
    chkInheritExcluded: ['excludedCell', 'excludedInheritedCell'],
    chkInheritOnlineStatus: ['chkUseCommunicatorStatus', 'chkUseCommunicatorStatusInherited'],
    chkInheritSort: ['lstSortKeys radioSortAsc radioSortDesc', 'lstSortKeysInherited radioSortAscInherited radioSortDescInherited'],
    chkInheritTemplate: ['lstPatterns htmlCardTemplatePanel lstBorderStyle lstBorderColor txtBorderWidth txtCardMargin txtCardPadding txtCardWidth txtCardHeight txtPhotoWidth txtPhotoHeight'
        + ' borderWidthValidator cardMarginValidator cardPaddingValidator cardWidthValidator cardHeightValidator photoWidthValidator photoHeightValidator',
        'htmlCardTemplateInheritedPanel lstBorderStyleInherited lstBorderColorInherited txtBorderWidthInherited txtCardMarginInherited txtCardPaddingInherited txtCardWidthInherited txtCardHeightInherited txtPhotoWidthInherited txtPhotoHeightInherited']
};

// Shows or hides fields, with their labels and the span ASP.NET wraps a styled check box in.
function settingsShow(names, visible) {
    names = names.split(' ');
    for (var i = 0; i < names.length; i++) {
        var e = settingsField(names[i]);
        if (!e) continue;
        var parts = [e, document.querySelector('label[for="' + e.id + '"]'), e.parentNode.tagName == 'SPAN' && !e.parentNode.id ? e.parentNode : null];
        for (var j = 0; j < parts.length; j++) if (parts[j]) parts[j].style.display = visible ? '' : 'none';
    }
}

document.addEventListener('DOMContentLoaded', function () {
    var patternList = settingsField('lstPatterns');
    if (patternList && typeof patterns != 'undefined') patternList.addEventListener('change', applyPattern);
    for (var name in settingsInheritSwitches) (function (box, sets) {
        if (box) box.addEventListener('click', function () {
            settingsShow(sets[0], !box.checked);
            settingsShow(sets[1], box.checked);
        });
    })(settingsField(name), settingsInheritSwitches[name]);
    document.addEventListener('change', showPreview);
    document.addEventListener('input', showPreview);
    showPreview();
});
