#!/bin/bash
# Stand-in for Amazon S3: starts the npm package fauxqs on 127.0.0.1:4566 with the buckets
# files and empty, runs COMMAND against it, stops it and exits with COMMAND's status.
# Usage: stubs/s3.sh COMMAND...
dir=$(cd "$(dirname "$0")" && pwd)
(cd "$dir" && npm ci --silent) || exit 1
init=$(mktemp)
echo '{"buckets":["files","empty"]}' > "$init"
FAUXQS_INIT=$init node "$dir/node_modules/fauxqs/dist/cli.js" > /dev/null 2>&1 &
pid=$!
until curl -s http://127.0.0.1:4566/health > /dev/null; do
    kill -0 $pid || exit 1
    sleep 0.5
done
AWS_ENDPOINT_URL_S3=http://127.0.0.1:4566 "$@"
rc=$?
kill $pid
rm -f "$init"
exit $rc
