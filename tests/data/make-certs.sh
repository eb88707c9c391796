#!/bin/sh
# Makes the test PKI in folder $1: a CA (with index, CRL and OCSP responder data), a signer whose
# AIA names the OCSP responder on 127.0.0.1:$2 and whose CRL distribution point is
# http://127.0.0.1:$3/ca.crl, a second signer, an expired certificate, a time-stamping
# certificate, and an intermediate CA (sub) with a signer of its own (subsigner). PFX files use the legacy algorithms Mono can import; their password is "test".
set -e
dir=$1; ocsp=$2; crl=$3
mkdir -p "$dir" && cd "$dir"
[ -f done ] && exit 0
mkdir -p newcerts && : > index.txt && echo 1000 > serial && echo 1000 > crlnumber
cat > ca.cnf <<CNF
[ca]
default_ca = test
[test]
dir = .
database = index.txt
new_certs_dir = newcerts
serial = serial
crlnumber = crlnumber
default_md = sha256
default_days = 365
default_crl_days = 30
policy = any
copy_extensions = none
unique_subject = no
[any]
commonName = supplied
organizationName = optional
[signer]
basicConstraints = CA:FALSE
keyUsage = critical, digitalSignature, nonRepudiation
authorityInfoAccess = OCSP;URI:http://127.0.0.1:$ocsp
crlDistributionPoints = URI:http://127.0.0.1:$crl/ca.crl
[tsa]
basicConstraints = CA:FALSE
keyUsage = critical, digitalSignature
extendedKeyUsage = critical, timeStamping
[ca_ext]
basicConstraints = critical, CA:TRUE
keyUsage = critical, keyCertSign, cRLSign, digitalSignature
subjectKeyIdentifier = hash
CNF
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=Test CA/O=Security Tests" \
  -config ca.cnf -extensions ca_ext 2>/dev/null
fullkey() { # Mono's certificate store drops a private key whose private exponent is shorter than the modulus
  until openssl genrsa -out $1 2048 2>/dev/null && [ "$(openssl rsa -in $1 -text -noout |
    awk '/^privateExponent:/{f=1;next} /^[a-z]/{f=0} f' | tr -d ' :\n' | sed 's/^00//' | wc -c)" -eq 512 ]; do :; done
}
issue() { # name subject extensions [startdate enddate], issued by $issuer
  fullkey $1.key
  openssl req -new -key $1.key -out $1.csr -subj "$2" 2>/dev/null
  if [ -n "$4" ]; then dates="-startdate $4 -enddate $5"; else dates=""; fi
  openssl ca -batch -config ca.cnf -cert $issuer.crt -keyfile $issuer.key -extensions $3 $dates -in $1.csr -out $1.crt 2>/dev/null
  openssl pkcs12 -export -inkey $1.key -in $1.crt -out $1.pfx -passout pass:test \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
}
issuer=ca
issue signer "/CN=Test Signer/O=Security Tests" signer
issue cosigner "/CN=Second Signer/O=Security Tests" signer
issue expired "/CN=Expired Signer/O=Security Tests" signer 20200101000000Z 20210101000000Z
issue tsa "/CN=Test TSA/O=Security Tests" tsa
issue sub "/CN=Test Sub CA/O=Security Tests" ca_ext
issuer=sub
issue subsigner "/CN=Sub Signer/O=Security Tests" signer
openssl x509 -in signer.crt -outform DER -out signer.cer
openssl x509 -in cosigner.crt -outform DER -out cosigner.cer
openssl ca -batch -config ca.cnf -cert ca.crt -keyfile ca.key -gencrl -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out ca.crl
touch done
