const test = require('node:test'), assert = require('assert'), load = require('./load');
const { UserFilter, UserSearcher } = load('UserSearcher.js');

test('the search merges the included users\' directory and SharePoint properties and leaves out the excluded', async () => {
    const answers = {
        '1 CONTOSO Temps': [{ Login: 'contoso\\eve', Properties: {} }],
        '0  Visitors': [{ Login: 'contoso\\zed', Properties: {} }],
        '7 contoso ann,bob': [{ Login: 'contoso\\ann', Properties: { samaccountname: 'ann', displayname: 'Ann' } }, { Login: 'contoso\\bob', Properties: {} }],
        '7 contoso eve': [{ Login: 'contoso\\eve', Properties: {} }],
        '7 fabrikam joe': 'Domain fabrikam not found',
        '6  contoso\\ann,contoso\\bob': [{ Login: 'contoso\\ann', Properties: { Name: 'i:0#.w|contoso\\ann', Title: 'Ann S' } }],
        '6  contoso\\eve,fabrikam\\joe': [],
        '5 CONTOSO Sales': [{ Login: 'contoso\\carl', Properties: { displayname: 'Carl' } }],
        '4  Members': [{ Login: 'contoso\\zed', Properties: {} }, { Login: 'contoso\\ann', Properties: { Title: 'Ann S' } }]
    };
    const asked = [], log = [];
    let progress = 0;
    const users = ['contoso\\ann', 'contoso\\bob', 'contoso\\eve', 'fabrikam\\joe'];
    const searcher = new UserSearcher('http://site', new UserFilter(users, ['CONTOSO\\Sales'], users, ['Members']),
        new UserFilter(['contoso\\bob'], ['CONTOSO\\Temps'], ['contoso\\bob'], ['Visitors']), ['displayname'], ['Title']);
    searcher.request = (r, done) => {
        const key = `${r.type} ${r.domain || ''} ${r.names || r.group}`;
        asked.push(key);
        assert.equal(r.properties, r.type & 4 ? (r.type & 1 ? '["displayname"]' : '["Title"]') : undefined);
        setImmediate(() => done(answers[key]));
    };
    await new Promise(resolve => searcher.search(resolve, () => progress++, 2, message => log.push(message)));
    assert.deepEqual(asked, Object.keys(answers));
    assert.deepEqual(JSON.parse(JSON.stringify(searcher.users)), [
        { login: 'contoso\\ann', ad: { samaccountname: 'ann', displayname: 'Ann' }, sp: { Name: 'i:0#.w|contoso\\ann', Title: 'Ann S' } },
        { login: 'contoso\\carl', ad: { displayname: 'Carl' }, sp: {} }]);
    assert.equal(progress, 6);
    assert.ok(log.includes('Directory users joe: error Domain fabrikam not found<br/>'));
});
