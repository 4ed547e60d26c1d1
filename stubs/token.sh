#!/usr/bin/env bash
# Stand-in for the USB signing token (a device): a test CA and a signing certificate with its
# RSA key, put into Mono's CurrentUser/My store (the CA into Trust), where DravaTo looks.
# Idempotent. Usage: stubs/token.sh [folder]  (default ${TOKEN_DIR:-$HOME/.dravato-token})
set -Eeuo pipefail
umask 077
DIR=${1:-${TOKEN_DIR:-$HOME/.dravato-token}}
PASS=dravato
ORG="Ban Cơ yếu Chính phủ (thử nghiệm)"
CA_CN="CA Ký số thử nghiệm"
LEAF_CN="Nguyễn Văn Thử"
mkdir -p "$DIR" && cd "$DIR"
trap '[ ! -f log ] || cat log >&2' ERR

if [ ! -s leaf.pfx ]; then
    touch index.txt
    cat > ca.cnf <<'CNF'
[ca]
default_ca = d
[d]
database = index.txt
new_certs_dir = .
rand_serial = yes
default_md = sha256
policy = p
unique_subject = no
[p]
commonName = supplied
[req]
string_mask = utf8only
distinguished_name = dn
[dn]
[ca_ext]
basicConstraints = critical,CA:true
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
[leaf_ext]
basicConstraints = CA:false
keyUsage = critical,digitalSignature,nonRepudiation
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
CNF
    from=$(date -u -d '1 day ago' +%Y%m%d%H%M%SZ)
    # openssl 3.0's x509/req can't back-date notBefore; "openssl ca -startdate" can.
    sign() { # name subject extensions until [ca-args...]
        openssl req -new -config ca.cnf -utf8 -newkey rsa:2048 -noenc -keyout "$1.key" -out "$1.csr" -subj "$2" 2>>log
        openssl ca -batch -config ca.cnf -utf8 -preserveDN -notext -in "$1.csr" -out "$1.crt" \
            -extensions "$3" -startdate "$from" -enddate "$(date -u -d "$4" +%Y%m%d%H%M%SZ)" "${@:5}" 2>>log
    }
    sign ca "/C=VN/O=$ORG/CN=$CA_CN" ca_ext '+10 years -1 day' -selfsign -keyfile ca.key
    sign leaf "/C=VN/O=$ORG/CN=$LEAF_CN" leaf_ext '+2 years -1 day' -cert ca.crt -keyfile ca.key
    # Mono 6.8 can't read OpenSSL 3's default (AES) PKCS#12: use SHA1/3DES.
    openssl pkcs12 -export -inkey leaf.key -in leaf.crt -name "$LEAF_CN" -passout "pass:$PASS" \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out leaf.pfx
    rm -f ./*.csr ./*.pem index.txt* ca.cnf log
fi

# Leave exactly one of our certs in a store: keep it if there, else drop stale ones, add it.
# certmgr lists serials byte-reversed; its "Unique Hash" (for -del) is not the thumbprint.
sync() { # store CN cert.crt file-to-add [certmgr options...]
    local serial found
    serial=$(openssl x509 -in "$3" -noout -serial | cut -d= -f2 | fold -w2 | tac | tr -d '\n')
    found=$(certmgr -list -c "$1" | awk -v cn="CN=$2" '/Serial Number:/ { s = $3 }
        /Subject Name:/ { m = substr($0, length($0) - length(cn) + 1) == cn } /Unique Hash:/ && m { print s, $3 }')
    [ "$(awk '{ print $1 }' <<<"$found")" = "$serial" ] && return
    for h in $(awk '{ print $2 }' <<<"$found"); do certmgr -del -c "$1" "$h" >/dev/null; done
    certmgr -add -c "${@:5}" "$1" "$4" >/dev/null
}
sync Trust "$CA_CN" ca.crt ca.crt
sync My "$LEAF_CN" leaf.crt leaf.pfx -p "$PASS"
echo "Token in $DIR; CurrentUser/My holds \"$LEAF_CN\", thumbprint:"
openssl x509 -in leaf.crt -noout -fingerprint -sha1 | cut -d= -f2 | tr -d :
