"""Stand-in for the EC2 instance-metadata service, on loopback, for the instance-role credential jobs.

It answers just what the SDK asks for an instance role's keys, and hands out the keys of its own
environment (AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY). Usage: python3 stubs/instance_metadata.py PORT
"""
import datetime
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

ROLE = "instance-role"
CREDENTIALS = "/latest/meta-data/iam/security-credentials/"


class Handler(BaseHTTPRequestHandler):
    def do_PUT(self):
        if self.path == "/latest/api/token":
            self.answer("text/plain", secrets.token_urlsafe(32))
        else:
            self.send_error(404)

    def do_GET(self):
        now = datetime.datetime.now(datetime.timezone.utc)
        stamp = lambda t: t.strftime("%Y-%m-%dT%H:%M:%SZ")
        if self.path == CREDENTIALS:
            self.answer("text/plain", ROLE)
        elif self.path == "/latest/meta-data/iam/info":
            self.answer("application/json", json.dumps({
                "Code": "Success", "LastUpdated": stamp(now),
                "InstanceProfileArn": "arn:aws:iam::123456789012:instance-profile/" + ROLE,
                "InstanceProfileId": "AIPA" + secrets.token_hex(8).upper()}))
        elif self.path == CREDENTIALS + ROLE:
            self.answer("application/json", json.dumps({
                "Code": "Success", "Type": "AWS-HMAC", "LastUpdated": stamp(now),
                "AccessKeyId": os.environ["AWS_ACCESS_KEY_ID"],
                "SecretAccessKey": os.environ["AWS_SECRET_ACCESS_KEY"],
                "Token": secrets.token_urlsafe(32),
                "Expiration": stamp(now + datetime.timedelta(hours=1))}))
        else:
            self.send_error(404)

    def answer(self, content_type, text):
        body = text.encode()
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
