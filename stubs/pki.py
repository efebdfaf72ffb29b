#!/usr/bin/env python3
"""Stand-in for the site's PKI: a CRMP endpoint on 127.0.0.1 answering the form posts that
CRMPRequest makes, with the JSON it reads. action=version gives a description, action=scsecret
the card admin secret (48 hex digits, made at start), and action=enroll (cn, email, profile) a
fresh RSA key and a certificate for that CN and e-mail signed by this stand-in's own CA, as a
base64 PKCS#12 encrypted the old way (PBE-SHA1-3DES, MAC SHA-1) under a fresh random password.
Usage: python3 stubs/pki.py [PORT]   (PORT defaults to 8089, as PkiUrl in App.config)"""
import base64, datetime, json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.hazmat.primitives.serialization import pkcs12
from cryptography.x509.oid import ExtendedKeyUsageOID, NameOID

SECRET = secrets.token_hex(24).upper()
CA_KEY = rsa.generate_private_key(public_exponent=65537, key_size=2048)
CA_NAME = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "Stand-in PKI CA")])


def enroll(cn, email):
	if not cn:
		raise ValueError("cn must not be empty")
	key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
	now = datetime.datetime.now(datetime.timezone.utc)
	subject = [x509.NameAttribute(NameOID.COMMON_NAME, cn)]
	if email:
		subject.append(x509.NameAttribute(NameOID.EMAIL_ADDRESS, email))
	cert = (x509.CertificateBuilder().subject_name(x509.Name(subject)).issuer_name(CA_NAME)
		.public_key(key.public_key()).serial_number(x509.random_serial_number())
		.not_valid_before(now - datetime.timedelta(minutes=5)).not_valid_after(now + datetime.timedelta(days=365))
		.add_extension(x509.ExtendedKeyUsage([ExtendedKeyUsageOID.CLIENT_AUTH, ExtendedKeyUsageOID.SMARTCARD_LOGON]), critical=False)
		.sign(CA_KEY, hashes.SHA256()))
	password = secrets.token_urlsafe(18)
	encryption = (serialization.PrivateFormat.PKCS12.encryption_builder().kdf_rounds(2048)
		.key_cert_algorithm(pkcs12.PBES.PBESv1SHA1And3KeyTripleDESCBC).hmac_hash(hashes.SHA1())
		.build(password.encode()))
	p12 = pkcs12.serialize_key_and_certificates(cn.encode(), key, cert, None, encryption)
	return {"pkcs12": base64.b64encode(p12).decode(), "password": password}


class Handler(BaseHTTPRequestHandler):
	def do_POST(self):
		form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers["Content-Length"] or 0)).decode(), keep_blank_values=True).items()}
		action = form.get("action")
		try:
			if action == "version":
				answer = {"description": "Stand-in PKI (CRMP) 1.0"}
			elif action == "scsecret":
				answer = {"secret": SECRET}
			elif action == "enroll":
				answer = enroll(form.get("cn", ""), form.get("email", ""))
			else:
				raise ValueError("unknown action: %s" % action)
			answer["status"] = "OK"
		except ValueError as e:
			answer = {"status": "ERROR", "msg": str(e)}
		body = json.dumps(answer).encode()
		self.send_response(200)
		self.send_header("Content-Type", "application/json")
		self.send_header("Content-Length", str(len(body)))
		self.end_headers()
		self.wfile.write(body)


if __name__ == "__main__":
	ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Handler).serve_forever()
