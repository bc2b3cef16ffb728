#!/bin/sh
# Test data: makes a test CA, another CA and certificates of theirs in folder $1, and puts each
# certificate, with its private key, into the Mono store "My" of $HOME.
set -e
cd "$1"
printf '[nonrep]\nkeyUsage=nonRepudiation\n[sign]\nkeyUsage=digitalSignature\n[enc]\nkeyUsage=keyEncipherment\n[none]\n' > ext.cnf
ca() {
  openssl req -x509 -newkey rsa:2048 -nodes -keyout $1.key -out $1.crt -days 30 -subj "$2"
}
cert() {
  openssl req -newkey rsa:2048 -nodes -keyout $1.key -out $1.csr -subj "$2"
  openssl x509 -req -in $1.csr -CA $3.crt -CAkey $3.key -CAcreateserial -days 30 -extfile ext.cnf -extensions $4 -out $1.crt
  openssl pkcs12 -export -legacy -inkey $1.key -in $1.crt -out $1.pfx -passout pass:test
  certmgr -add -c -p test My $1.pfx
}
ca testca "/C=AR/ST=Cordoba/O=Security Tests/serialNumber=CA-1/CN=Test CA"
ca otherca "/C=AR/O=Security Tests/CN=Other CA"
cert one "/C=AR/CN=Signer One" testca nonrep
cert two "/C=AR/CN=Signer Two" testca none
cert auth "/C=AR/CN=Signer One (AUTENTICACION)" testca sign
cert enc "/C=AR/CN=Encipher Only" testca enc
cert other "/C=AR/CN=Other Signer" otherca sign
