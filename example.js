// The example start: the host side of CadRotHelper. Each command-line argument is a JSON input
// for the stand-in CAD's Start; each line of standard input, `Method {json}`, calls that method of
// CadRotHelper.ConnectionManager through edge-js and prints its answer as one line of JSON.
const edge = require('edge-js');
const path = require('path');
const readline = require('readline');

const libraryFile = path.join(__dirname, 'bin', 'CadRotHelper.dll');
const standInFile = path.join(__dirname, 'stubs', 'bin', 'CadStub.dll');

function call(assemblyFile, typeName, methodName, input) {
  const method = edge.func({ assemblyFile, typeName, methodName });
  return new Promise((resolve, reject) => {
    method(input, (error, result) => (error ? reject(error) : resolve(result)));
  });
}

const startCad = (input) => call(standInFile, 'CadStub.CadHost', 'Start', input);
const callHelper = (methodName, input) => call(libraryFile, 'CadRotHelper.ConnectionManager', methodName, input);

async function main() {
  for (const arg of process.argv.slice(2)) {
    console.log(JSON.stringify(await startCad(JSON.parse(arg))));
  }
  for await (const line of readline.createInterface({ input: process.stdin })) {
    if (!line.trim()) continue;
    const [methodName, ...json] = line.trim().split(' ');
    try {
      console.log(JSON.stringify(await callHelper(methodName, JSON.parse(json.join(' ') || '{}'))));
    } catch (error) {
      console.log(JSON.stringify({ error: error.message }));
    }
  }
}

if (require.main === module) {
  main();
}

module.exports = { startCad, callHelper };
