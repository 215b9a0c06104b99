const test = require('node:test'), assert = require('assert'), load = require('./load');
const { Template, getCardsString } = load('Template.js', 'WebPart.js');

test('cards are sorted by the sort property, numbers by value, text without case', () => {
    const sp = { 'SP Display Name': { DisplayName: 'SP Display Name', InternalName: 'Title', Syntax: 4 }, 'SP Order': { DisplayName: 'SP Order', InternalName: 'Order', Syntax: 1 } };
    const users = [{ login: 'a', sp: { Title: 'b', Order: '10' } }, { login: 'b', sp: { Title: 'a', Order: '9' } }, { login: 'c', sp: { Title: 'C' } }];
    const card = text => `<div class="harepoint-business-card">${text}</div>`;
    const template = sortKey => new Template('[SP Display Name]' + '[[' + sortKey + '] ? []]', {}, sp);
    assert.deepEqual(template('SP Order').usedSPProperties, ['Title', 'Order']);
    assert.equal(getCardsString(template('SP Order'), users, 'SP Order', true), card('C') + card('a') + card('b'));
    assert.equal(getCardsString(template('SP Display Name'), users, 'SP Display Name', false), card('C') + card('b') + card('a'));
});
