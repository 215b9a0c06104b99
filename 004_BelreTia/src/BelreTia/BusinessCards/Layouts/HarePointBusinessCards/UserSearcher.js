// The people a web part includes or excludes: directory users (domain\name), directory groups
// (DOMAIN\group), SharePoint users (logins) and SharePoint groups.
function UserFilter(adUsers, adGroups, spUsers, spGroups) {
    this.adUsers = adUsers || [];
    this.adGroups = adGroups || [];
    this.spUsers = spUsers || [];
    this.spGroups = spGroups || [];
}

// Finds the included users through GetUserInfo.ashx, leaves out the excluded ones, and merges the
// directory and SharePoint properties of each login into users: [{login, ad: {...}, sp: {...}}].
function UserSearcher(siteUrl, includeFilter, excludeFilter, usedADProperties, usedSPProperties) {
    this.siteUrl = siteUrl;
    this.includeFilter = includeFilter;
    this.excludeFilter = excludeFilter;
    this.usedADProperties = usedADProperties || [];
    this.usedSPProperties = usedSPProperties || [];
    this.users = [];
}

// GetUserInfo's type: bit 1 directory (else SharePoint), bit 2 users (else a group), bit 4 with properties.
UserSearcher.prototype.requests = function (filter, withProperties, batchSize) {
    var list = [], domains = {}, i, d, names, parts;
    var adProperties = JSON.stringify(this.usedADProperties), spProperties = JSON.stringify(this.usedSPProperties);
    var batch = function (type, domain, names, properties) {
        for (var i = 0; i < names.length; i += batchSize || names.length)
            list.push({ type: type, domain: domain, names: names.slice(i, i + (batchSize || names.length)).join(','), properties: properties });
    };
    if (withProperties) {
        for (i = 0; i < filter.adUsers.length; i++) {
            parts = filter.adUsers[i].split('\\');
            if (parts.length == 2) (domains[parts[0]] = domains[parts[0]] || []).push(parts[1]);
        }
        for (d in domains) batch(7, d, domains[d], adProperties);
        batch(6, undefined, filter.spUsers, spProperties);
    }
    for (i = 0; i < filter.adGroups.length; i++) {
        parts = filter.adGroups[i].split('\\');
        if (parts.length == 2) list.push({ type: 1 | withProperties, domain: parts[0], group: parts[1], properties: withProperties ? adProperties : undefined });
    }
    for (i = 0; i < filter.spGroups.length; i++)
        list.push({ type: withProperties, group: filter.spGroups[i], properties: withProperties ? spProperties : undefined });
    return list;
};

// Asks for the excluded groups' members first, then for the included users and groups; calls
// onProgress after each answer and onDone at the end, and tells logger (if any) what came back.
UserSearcher.prototype.search = function (onDone, onProgress, batchSize, logger) {
    var self = this, excluded = {}, byLogin = {}, i;
    var run = function (requests, onUser, next) {
        var left = requests.length;
        if (!left) return next();
        for (var i = 0; i < requests.length; i++) (function (r) {
            self.request(r, function (result) {
                var what = (r.type & 1 ? 'Directory ' : 'SharePoint ') + (r.group ? 'group ' + r.group : 'users ' + r.names);
                if (typeof result == 'string' || !result) {
                    if (logger) logger(what + ': error ' + result + '<br/>');
                } else {
                    if (logger) logger(what + ': ' + result.length + ' found<br/>');
                    for (var j = 0; j < result.length; j++) onUser(result[j], r);
                }
                if (--left == 0) next();
                else if (onProgress && next == onDone) onProgress();
            });
        })(requests[i]);
    };
    this.users = [];
    for (i = 0; i < this.excludeFilter.adUsers.length; i++) excluded[this.excludeFilter.adUsers[i]] = true;
    for (i = 0; i < this.excludeFilter.spUsers.length; i++) excluded[this.excludeFilter.spUsers[i]] = true;
    onDone = onDone || function () { };
    run(this.requests(this.excludeFilter, 0, batchSize), function (u) { excluded[u.Login] = true; }, function () {
        run(self.requests(self.includeFilter, 4, batchSize), function (u, r) {
            if (excluded[u.Login]) return;
            var user = byLogin[u.Login], values, name;
            if (!user) self.users.push(user = byLogin[u.Login] = { login: u.Login, ad: {}, sp: {} });
            values = r.type & 1 ? user.ad : user.sp;
            for (name in u.Properties) values[name] = u.Properties[name];
        }, onDone);
    });
};

// One GetUserInfo.ashx call; done gets the users, or a string when it failed.
UserSearcher.prototype.request = (function ($) {
    return function (params, done) {
        var data = {}, name;
        for (name in params) if (params[name] !== undefined) data[name] = params[name];
        $.ajax({
            url: this.siteUrl + '/_layouts/HarePointBusinessCards/GetUserInfo.ashx', data: data, dataType: 'json', cache: false,
            success: done, error: function (xhr, status, error) { done(String(error || status)); }
        });
    };
})(this.jQuery);
