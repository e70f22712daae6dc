# Sourced by test.sh and start.sh: makes the tunnel stand-in's localhost certificate in run/certs once
# and exports where the tunnel finds it and the clients trust it.
mkdir -p run/certs
[ -f run/certs/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout run/certs/key.pem -out run/certs/cert.pem \
  -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost 2>/dev/null
export TUNNEL_CERT="$PWD/run/certs/cert.pem" TUNNEL_KEY="$PWD/run/certs/key.pem" SSL_CERT_FILE="$PWD/run/certs/cert.pem"
