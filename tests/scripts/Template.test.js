const test = require('node:test'), assert = require('assert'), load = require('./load');
const { Template } = load('Template.js');
const p = (DisplayName, InternalName, Syntax) => ({ [DisplayName]: { DisplayName, InternalName, Syntax } });
const ad = { ...p('AD Display Name', 'displayName', 4), ...p('AD Photo', 'thumbnailPhoto', 9), ...p('AD Manager', 'manager', 7),
    ...p('AD Telephone', 'telephoneNumber', 4), ...p('AD Mobile', 'mobile', 4), ...p('AD E-Mail Link', 'mail', 6) };
const sp = { ...p('SP Display Name', 'Title', 4), ...p('SP Photo', 'Picture', 5), ...p('SP Online Status', 'HarePointOnlineStatus', 3),
    ...p('SP Web', 'Web', 5), ...p('SP Birthday', 'Birthday', 3) };

test('alternatives take the first value, conditions show their text only when the condition has a value', () => {
    const t = new Template('[[AD Photo] | [SP Photo] | [SP Default Photo]];[[AD Display Name] | [SP Display Name]];'
        + '[[AD Manager] ? [<I>Manager is [AD Manager]</I>]];[[[AD Telephone] | [AD Mobile]] ? [Phone: [[AD Telephone] | [AD Mobile]]]][[Nothing] ? []]', ad, sp);
    assert.deepEqual(t.usedADProperties, ['thumbnailphoto', 'displayname', 'manager', 'telephonenumber', 'mobile']);
    assert.deepEqual(t.usedSPProperties, ['Picture', 'Title']);
    assert.equal(t.render({ login: 'contoso\\ann', ad: { displayname: 'Ann', manager: 'CN=Smith\\, Bob,OU=Staff,DC=contoso', mobile: '555' }, sp: { Title: 'Ann S', Picture: 'http://x/a.jpg' } }),
        '<img class="harepoint-business-card-picture zoom" src="http://x/a.jpg" alt="" />;Ann;<I>Manager is Smith, Bob</I>;Phone: 555');
    assert.equal(t.render({ login: 'contoso\\bob', ad: {}, sp: { Title: 'Bob' } }),
        '<img class="harepoint-business-card-picture" src="/_layouts/images/HarePointBusinessCards/default-photo.gif" alt="" />;Bob;;');
});

test('values are formatted by their syntax', () => {
    const t = new Template('[AD Photo]|[AD E-Mail Link]|[SP Web]|[SP Birthday]|[AD Display Name]|[SP Online Status]', ad, sp);
    assert.deepEqual(t.usedSPProperties, ['Web', 'Birthday', 'HarePointOnlineStatus', 'SipAddress', 'EMail']);
    const now = new Date(), localAsGmt = new Date(now.getTime() - now.getTimezoneOffset() * 60000).toUTCString();
    const user = { login: 'contoso\\ann', ad: { thumbnailphoto: '1', mail: 'ann@contoso.com', displayname: 'R&D <Ann>' },
        sp: { Web: 'http://ann', Birthday: 'Mon, 15 Jan 2024 10:30:00 GMT', HarePointOnlineStatus: localAsGmt, SipAddress: 'ann@sip' } };
    assert.equal(t.render(user), '<img class="harepoint-business-card-picture zoom" src="GetADPhoto.ashx?property=thumbnailPhoto&amp;domain=contoso&amp;name=ann" alt="" />'
        + '|<a href="mailto:ann@contoso.com">ann@contoso.com</a>|<a href="http://ann">http://ann</a>|2024-01-15 10:30|R&amp;D &lt;Ann&gt;'
        + '|<img src="/_layouts/images/HarePointBusinessCards/presence.gif" width="12" height="12" style="background-color: #5b5" title="Online" alt="Online" onload="IMNRC(\'ann@sip\', this)" />');
    user.sp.HarePointOnlineStatus = 'Mon, 15 Jan 2024 10:30:00 GMT';
    assert.match(t.render(user), /title="Offline"/);
    assert.equal(new Template('[SP Online Status]', ad, sp).render({ login: 'x', ad: {}, sp: {} }), '');
});
