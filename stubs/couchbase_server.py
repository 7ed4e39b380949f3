# Stand-in for Couchbase Server's data service, for runs and tests of the increment check:
# the memcached binary protocol on 127.0.0.1:11210, one bucket "default" held in memory.
# Python 3 standard library only; runs until killed.
import json, socketserver, struct, threading

HEADER = struct.Struct(">BBHBBHIIQ")
CONFIG = json.dumps({
    "rev": 1, "name": "default", "nodeLocator": "vbucket", "bucketCapabilities": ["couchapi"],
    "nodes": [{"hostname": "$HOST:8091", "ports": {"direct": 11210}}],
    "vBucketServerMap": {"hashAlgorithm": "CRC", "numReplicas": 0, "serverList": ["$HOST:11210"],
                         "vBucketMap": [[0]] * 64}}).encode()
values, lock, cas = {}, threading.Lock(), [0]


def execute(opcode, extras, key):
    """Returns (status, cas, value) for one request."""
    with lock:
        if opcode == 0xb5:  # GET_CLUSTER_CONFIG
            return 0, 0, CONFIG
        if opcode == 0x04:  # DELETE
            if values.pop(key, None) is None:
                return 0x01, 0, b""
        elif opcode == 0x05:  # INCREMENT
            delta, initial, expiration = struct.unpack(">QQI", extras)
            if key in values:
                values[key] = (values[key] + delta) % 2**64
            elif expiration == 0xffffffff:
                return 0x01, 0, b""
            else:
                values[key] = initial
        else:
            return 0x81, 0, b""
        cas[0] += 1
        return 0, cas[0], struct.pack(">Q", values[key]) if opcode == 0x05 else b""


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            header = self.rfile.read(HEADER.size)
            if len(header) < HEADER.size:
                return
            _, opcode, keylen, extlen, _, _, bodylen, opaque, _ = HEADER.unpack(header)
            body = self.rfile.read(bodylen)
            status, new_cas, value = execute(opcode, body[:extlen], body[extlen:extlen + keylen])
            self.wfile.write(HEADER.pack(0x81, opcode, 0, 0, 0, status, len(value), opaque, new_cas) + value)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    Server(("127.0.0.1", 11210), Connection).serve_forever()
