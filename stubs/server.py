#!/usr/bin/env python3
"""Stand-in for the vendor's server, for running and testing the online updater on this machine.

    python3 stubs/server.py DATA_FOLDER PORT

Serves, on 127.0.0.1:PORT:
  /sa_project/OnlineUpdate/SELLERIOToolData.txt  the data folder's SELLERIOToolData.xml, encrypted on each request
                                                 with openssl enc -aes-256-cbc -pbkdf2 and the key of the updater
  /GPWebService/ToolVersionInfo?InternalNo=N     the version web service: a NewDataSet with the records of the data
                                                 folder's VersionInfo.xml whose InternalNo attribute, up to its '#', is N
  /files/NAME.zip                                the data folder's packages/NAME/, zipped on request
Anything missing answers 404. "{server}" in VersionInfo.xml stands for http://127.0.0.1:PORT.
"""
import io, os, subprocess, sys, zipfile
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

KEY = "YOUR_DECRYPTION_KEY"
DATA = os.path.abspath(sys.argv[1])
PORT = int(sys.argv[2])


def tool_list():
    return subprocess.run(["openssl", "enc", "-aes-256-cbc", "-pbkdf2", "-pass", "pass:" + KEY,
                           "-in", os.path.join(DATA, "SELLERIOToolData.xml")], check=True, capture_output=True).stdout


def version_info(internal_no):
    with open(os.path.join(DATA, "VersionInfo.xml"), encoding="utf-8") as f:
        text = f.read().replace("{server}", "http://127.0.0.1:%d" % PORT)
    answer = ET.Element("NewDataSet")
    for record in ET.fromstring(text).iter("VersionInfo"):
        if record.get("InternalNo", "").split("#")[0] == internal_no:
            answer.append(record)
    ET.indent(answer)
    return ('<?xml version="1.0" standalone="yes"?>\n' + ET.tostring(answer, encoding="unicode")).encode("utf-8")


def package(name):
    folder = os.path.join(DATA, "packages", name)
    if not name or not os.path.isdir(folder):
        raise FileNotFoundError(folder)
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as z:
        for root, _, files in os.walk(folder):
            for file in files:
                path = os.path.join(root, file)
                z.write(path, os.path.relpath(path, folder))
    return buffer.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        try:
            if url.path == "/sa_project/OnlineUpdate/SELLERIOToolData.txt":
                body, kind = tool_list(), "application/octet-stream"
            elif url.path == "/GPWebService/ToolVersionInfo":
                body, kind = version_info(parse_qs(url.query).get("InternalNo", [""])[0]), "text/xml; charset=utf-8"
            elif url.path.startswith("/files/") and url.path.endswith(".zip"):
                body, kind = package(url.path[len("/files/"):-len(".zip")]), "application/zip"
            else:
                raise FileNotFoundError(url.path)
        except (FileNotFoundError, subprocess.CalledProcessError):
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print("stub server on http://127.0.0.1:%d serving %s" % (PORT, DATA), flush=True)
    server.serve_forever()
