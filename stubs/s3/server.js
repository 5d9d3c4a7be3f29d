// Stand-in for Amazon S3, which can't be had here: hands on to the npm package s3rver.
// It knows the key pair that BackUp.cs signs with and holds its bucket.
// Usage: node server.js PORT DATA_FOLDER (listens on 127.0.0.1)
'use strict';
const { Transform } = require('stream');
const S3rver = require('s3rver');
const { DUMMY_ACCOUNT } = require('s3rver/lib/models/account');

// The AWS SDK for .NET sends PutObject's body aws-chunked ("<size hex>;chunk-signature=...\r\n<data>\r\n",
// a last chunk of size 0, then trailing headers), which s3rver would store as it comes: keep only the data.
function decodeChunks() {
  let pending = Buffer.alloc(0), done = false;
  return new Transform({
    transform(data, encoding, callback) {
      pending = Buffer.concat([pending, data]);
      let eol;
      while (!done && (eol = pending.indexOf('\r\n')) >= 0) {
        const size = parseInt(pending.toString('latin1', 0, eol).split(';')[0], 16);
        done = size === 0;
        if (pending.length < eol + 2 + size + 2) break;
        if (size > 0) this.push(pending.subarray(eol + 2, eol + 2 + size));
        pending = pending.subarray(eol + 2 + size + 2);
      }
      callback();
    },
  });
}

DUMMY_ACCOUNT.createKeyPair('YOUR_AWS_ACCESS_KEY_ID', 'YOUR_AWS_SECRET_ACCESS_KEY');
const server = new S3rver({
  address: '127.0.0.1',
  port: Number(process.argv[2]),
  directory: process.argv[3],
  silent: true,
  configureBuckets: [{ name: 'dbbackup-bucket-example' }],
});
const putObject = server.store.putObject.bind(server.store);
server.store.putObject = object => {
  const headers = object.content.headers || {};
  if ((headers['x-amz-content-sha256'] || '').startsWith('STREAMING-'))
    object.content = object.content.pipe(decodeChunks());
  return putObject(object);
};
server.run().then(({ address, port }) => console.log(`S3 stand-in on ${address}:${port}`));
