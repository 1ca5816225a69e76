#!/usr/bin/env python3
"""Stand-in for the message server (outside the connector, not shipped here): a small HTTP server on
127.0.0.1 that answers the pages the connector calls and keeps its state in memory between calls.

  userrequest.php      new user (an ID, or "FAIL-Email in use"), password, delete
  username.php         a user's name
  licencerequest.php   always refuses the licence
  inq.php / outq.php   the queue exchange: messages from the devices to the connector, and back
  files.php            uploaded files (the mobile database) and downloads (form templates, forms.db3)
  pda/...              files the devices uploaded (photos, documents)

The devices' side, for tests and trials:
  POST /device/send?UserID=N   (body: an MTYMessage)  a device sends a message
  GET  /device/inbox?UserID=N                        what the connector sent that device
  PUT  /device/file?name=NAME  (body: the file)       a device uploads a file under pda/ and files.php
  GET  /state                                         the users the server knows, as XML

Run: python3 stubs/MessageServer/messageserver.py PORT
"""
import re
import sys
import threading
import xml.etree.ElementTree as ET
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

lock = threading.Lock()
users = {}            # UserID -> dict(Email, Firstname, Surname, Password)
next_user_id = [1]
from_devices = []     # (UserID, MTYMessage xml) waiting for inq.php
to_devices = {}       # UserID -> [message text] posted through outq.php
files = {}            # file name -> bytes


def reply(root, text=None, **attrs):
    element = ET.Element(root, {k: str(v) for k, v in attrs.items()})
    element.text = text
    return ET.tostring(element, encoding="unicode")


def user_request(body):
    request = ET.fromstring(body)
    if request.tag == "MTYNewUserRequest":
        email = request.get("Email", "")
        if any(u["Email"].lower() == email.lower() for u in users.values()):
            return reply(request.tag, "FAIL-Email in use")
        user_id = next_user_id[0]
        next_user_id[0] += 1
        users[user_id] = {"Email": email, "Firstname": request.get("Firstname", ""),
                          "Surname": request.get("Surname", ""), "Password": ""}
        return reply(request.tag, UserID=user_id)
    user_id = int(request.get("UserID", "0"))
    if request.tag == "MTYPasswdUserRequest":
        if user_id not in users:
            return reply(request.tag, "FAIL-No such user")
        users[user_id]["Password"] = request.get("Password", "")
        return reply(request.tag, "OK")
    if request.tag == "MTYDeleteUserRequest":
        if users.pop(user_id, None) is None:
            return reply(request.tag, "FAIL-No such user", UserID=0)
        return reply(request.tag, UserID=user_id)
    return reply(request.tag, "FAIL-Unknown request")


def user_name(body):
    request = ET.fromstring(body)
    user_id = int(request.get("UserID", "0"))
    if user_id not in users:
        return reply("MTYUserName", "FAIL-No such user")
    users[user_id]["Firstname"] = request.get("FirstName", "")
    users[user_id]["Surname"] = request.get("SurName", "")
    return reply("MTYUserName", "OK")


def inq():
    root = ET.Element("MTYInQRequest")
    for user_id, message in from_devices:
        element = ET.fromstring(message)
        element.set("UserID", str(user_id))
        root.append(element)
    from_devices.clear()
    return ET.tostring(root, encoding="unicode")


def outq(body):
    request = ET.fromstring(body)
    to_devices.setdefault(int(request.get("UserID")), []).append(request.text or "")
    return reply("MTYOutQRequest", "OK")


def files_page(content_type, body):
    parts = BytesParser(policy=HTTP).parsebytes(b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    fields, uploads = {}, {}
    for part in parts.iter_parts():
        name = part.get_param("name", header="content-disposition")
        if part.get_filename() is not None:
            uploads[part.get_filename().replace("\\", "/").split("/")[-1]] = part.get_payload(decode=True)
        else:
            fields[name] = part.get_payload(decode=True).decode()
    if fields.get("cmd") == "upload":
        files.update(uploads)
        return 200, reply("root", None).replace("/>", "><response status=\"Ok\" /></root>")
    if fields.get("cmd") == "download" and fields.get("filename") in files:
        return 200, files[fields["filename"]]
    return 404, b"not found"


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="text/xml"):
        data = body.encode() if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            if url.path == "/device/inbox":
                root = ET.Element("MTYInbox")
                for text in to_devices.get(int(query.get("UserID", "0")), []):
                    ET.SubElement(root, "message").text = text
                return self.send(200, ET.tostring(root, encoding="unicode"))
            if url.path == "/state":
                root = ET.Element("MTYState")
                for user_id, user in sorted(users.items()):
                    ET.SubElement(root, "user", {"UserID": str(user_id), **user})
                return self.send(200, ET.tostring(root, encoding="unicode"))
            if url.path == "/rallatia/clientconnect.php":
                return self.send(200, "OK")
            match = re.match(r"^/rallatia/pda/[^/]*/[^/]*/(.+)$", url.path)
            if match and match.group(1) in files:
                return self.send(200, files[match.group(1)], "application/octet-stream")
        self.send(404, "not found")

    def do_POST(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        with lock:
            try:
                if url.path == "/rallatia/xml/userrequest.php":
                    return self.send(200, user_request(body))
                if url.path == "/rallatia/connector/username.php":
                    return self.send(200, user_name(body))
                if url.path == "/rallatia/xml/licencerequest.php":
                    return self.send(200, reply("MTYLicenceRequest", "REFUSED", CompanyID="", LocationID=""))
                if url.path == "/rallatia/xml/inq.php":
                    return self.send(200, inq())
                if url.path == "/rallatia/xml/outq.php":
                    return self.send(200, outq(body))
                if url.path == "/rallatia/files/files.php":
                    return self.send(*files_page(self.headers.get("Content-Type", ""), body))
                if url.path == "/device/send":
                    ET.fromstring(body)
                    from_devices.append((int(query["UserID"]), body.decode()))
                    return self.send(200, "OK")
            except (ET.ParseError, KeyError, ValueError) as e:
                return self.send(400, "bad request: %s" % e)
        self.send(404, "not found")

    def do_PUT(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            files[query["name"]] = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        self.send(200, "OK")

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
