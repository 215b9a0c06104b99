// A card template. "[Name]" is the value of the property with that display name, formatted by its
// syntax; "[[a] | [b] | [c]]" the first of them that has a value; "[[x] ? [text]]" the text only when
// x has a value. adProperties and spProperties map display names to {DisplayName, InternalName,
// Syntax}; usedADProperties (lower case, as the directory returns them) and usedSPProperties list the
// internal names the text uses. A user is {login: 'domain\\name', ad: {...}, sp: {...}}.
function Template(text, adProperties, spProperties) {
    this.adProperties = adProperties || {};
    this.spProperties = spProperties || {};
    this.usedADProperties = [];
    this.usedSPProperties = [];
    this.parts = this.parse(text || '', { i: 0 }, false);
}

// PropertySyntax numbers (Enums.cs)
Template.syntax = { Bool: 0, Int: 1, Number: 2, DateTime: 3, String: 4, Url: 5, Email: 6, DN: 7, User: 8, Binary: 9 };

// The photo handler and the images sit beside this script in _layouts.
Template.folder = typeof document == 'undefined' ? '' : (function (scripts) {
    return scripts[scripts.length - 1].src.replace(/[^\/]*$/, '');
})(document.getElementsByTagName('script'));
Template.images = '/_layouts/images/HarePointBusinessCards/';

// Text and expressions up to the end, or up to the ']' that closes a nested text.
Template.prototype.parse = function (s, p, nested) {
    var parts = [], text = '';
    while (p.i < s.length && !(nested && s.charAt(p.i) == ']')) {
        if (s.charAt(p.i) == '[') {
            parts.push(text, this.parseExpression(s, p));
            text = '';
        } else {
            text += s.charAt(p.i++);
        }
    }
    parts.push(text);
    return parts;
};

// "[Name]", "[e | e ...]" or "[e ? [text]]", with p.i on the opening '['.
Template.prototype.parseExpression = function (s, p) {
    var e, end;
    p.i++;
    this.skipSpaces(s, p);
    if (s.charAt(p.i) != '[') {
        end = s.indexOf(']', p.i);
        if (end < 0) end = s.length;
        e = { name: s.substring(p.i, end).trim() };
        this.use(e.name);
        p.i = end + 1;
        return e;
    }
    e = { alternatives: [this.parseExpression(s, p)] };
    this.skipSpaces(s, p);
    while (s.charAt(p.i) == '|') {
        p.i++;
        this.skipSpaces(s, p);
        if (s.charAt(p.i) != '[') break;
        e.alternatives.push(this.parseExpression(s, p));
        this.skipSpaces(s, p);
    }
    if (s.charAt(p.i) == '?') {
        p.i++;
        this.skipSpaces(s, p);
        if (s.charAt(p.i) == '[') {
            p.i++;
            e.then = this.parse(s, p, true);
            p.i++;
            this.skipSpaces(s, p);
        }
    }
    if (s.charAt(p.i) == ']') p.i++;
    return e;
};

Template.prototype.skipSpaces = function (s, p) {
    while (/\s/.test(s.charAt(p.i))) p.i++;
};

Template.prototype.use = function (name) {
    var ad = this.adProperties[name], sp = this.spProperties[name];
    if (ad) this.add(this.usedADProperties, ad.InternalName.toLowerCase());
    else if (sp) {
        this.add(this.usedSPProperties, sp.InternalName);
        // the presence call needs the user's address
        if (sp.InternalName == 'HarePointOnlineStatus') {
            this.add(this.usedSPProperties, 'SipAddress');
            this.add(this.usedSPProperties, 'EMail');
        }
    }
};

Template.prototype.add = function (list, item) {
    for (var i = 0; i < list.length; i++) if (list[i] == item) return;
    list.push(item);
};

Template.prototype.render = function (user) {
    return this.renderParts(this.parts, user);
};

Template.prototype.renderParts = function (parts, user) {
    var html = '';
    for (var i = 0; i < parts.length; i++)
        html += typeof parts[i] == 'string' ? parts[i] : this.evaluate(parts[i], user);
    return html;
};

Template.prototype.evaluate = function (e, user) {
    if (e.name != null) return this.format(e.name, user);
    var html = '';
    for (var i = 0; i < e.alternatives.length && !html; i++) html = this.evaluate(e.alternatives[i], user);
    return e.then && html ? this.renderParts(e.then, user) : html;
};

// The property of that display name ({DisplayName, InternalName, Syntax, ad}), or null.
Template.prototype.property = function (name) {
    var p = this.adProperties[name] || this.spProperties[name];
    return p ? { DisplayName: p.DisplayName, InternalName: p.InternalName, Syntax: p.Syntax, ad: !!this.adProperties[name] } : null;
};

// The user's raw value of the property of that display name, or ''.
Template.prototype.value = function (user, name) {
    var p = this.property(name), values = p && (p.ad ? user.ad : user.sp);
    var v = values ? values[p.ad ? p.InternalName.toLowerCase() : p.InternalName] : null;
    return v == null ? '' : String(v);
};

Template.prototype.format = function (name, user) {
    var p = this.property(name), v = this.value(user, name), d, m, login;
    if (name == 'SP Default Photo') return '<img class="harepoint-business-card-picture" src="' + Template.images + 'default-photo.gif" alt="" />';
    if (!p) return '';
    if (!p.ad && p.InternalName == 'HarePointOnlineStatus') return this.presence(user, v);
    if (!v) return '';
    switch (p.Syntax) {
        case Template.syntax.DateTime:
            // the server writes its local time in the "r" form
            d = new Date(v);
            return isNaN(d.getTime()) ? Template.escape(v) : d.toISOString().substring(0, 16).replace('T', ' ');
        case Template.syntax.Url:
            return !p.ad && p.InternalName == 'Picture'
                ? '<img class="harepoint-business-card-picture zoom" src="' + Template.escape(v) + '" alt="" />'
                : '<a href="' + Template.escape(v) + '">' + Template.escape(v) + '</a>';
        case Template.syntax.Email:
            return '<a href="mailto:' + Template.escape(v) + '">' + Template.escape(v) + '</a>';
        case Template.syntax.DN:
            m = /^[^=]+=((?:\\.|[^,\\])*)/.exec(v);
            return Template.escape(m ? m[1].replace(/\\(.)/g, '$1') : v);
        case Template.syntax.Binary:
            login = user.login.split('\\');
            return '<img class="harepoint-business-card-picture zoom" src="' + Template.folder + 'GetADPhoto.ashx?property=' + encodeURIComponent(p.InternalName)
                + '&amp;domain=' + encodeURIComponent(login[0]) + '&amp;name=' + encodeURIComponent(login[1] || '') + '" alt="" />';
    }
    return Template.escape(v);
};

// Online when the user's last page view (HarePointOnlineStatus) is less than ten minutes old; the
// IMNRC call asks SharePoint's presence client and is taken out when communicator status is off.
Template.prototype.presence = function (user, time) {
    var sp = user.sp || {}, address = sp.SipAddress || sp.EMail || '', now = new Date();
    if (!time && !address) return '';
    var online = now.getTime() - now.getTimezoneOffset() * 60000 - Date.parse(time) < 600000;
    return '<img src="' + Template.images + 'presence.gif" width="12" height="12" style="background-color: ' + (online ? '#5b5' : '#bbb')
        + '" title="' + (online ? 'Online' : 'Offline') + '" alt="' + (online ? 'Online' : 'Offline') + '" onload="IMNRC(\'' + Template.escape(address) + '\', this)" />';
};

Template.escape = function (s) {
    return String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
};
