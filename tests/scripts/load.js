// Runs the business cards' browser scripts in a fresh context and returns its globals.
const fs = require('fs'), path = require('path'), vm = require('vm');
const dir = path.join(__dirname, '../../004_BelreTia/src/BelreTia/BusinessCards/Layouts/HarePointBusinessCards');
module.exports = (...files) => {
    const context = vm.createContext({});
    for (const file of files) vm.runInContext(fs.readFileSync(path.join(dir, file), 'utf8'), context, { filename: file });
    return context;
};
