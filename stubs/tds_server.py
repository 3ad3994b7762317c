#!/usr/bin/env python3
"""Stand-in for SQL Server (no T-SQL engine can run here): a TDS 7.4 listener that accepts the
logins, SQL batches and RPC calls of System.Data.SqlClient, executes nothing, and answers each
request from a JSON answers file, read anew for every request:
  [{"match": "regex", "columns": ["a", "b"], "rows": [[1, "x"]]}, {"match": "regex", "error": "text"}]
The first entry whose regex (case-insensitive) is found in the SQL text answers: with its result
set, or with an error the client raises as a SqlException. No match: no result set, 0 rows.
JSON strings go out as nvarchar, whole numbers as int (bigint past its range), other numbers as
float, null as NULL.
Every SQL text received is appended to the log file, each request under its own separator line.
Usage: tds_server.py PORT ANSWERS.json LOG.txt"""
import json, re, socketserver, struct, sys, threading

PORT, ANSWERS, LOG = int(sys.argv[1]), sys.argv[2], sys.argv[3]
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
lock = threading.Lock()


def log(text):
    with lock, open(LOG, 'a', encoding='utf-8') as f:
        f.write('---- request\n' + text + '\n')


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def us_varchar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')


def done(status=0, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0xC1, count)


def envchange(kind, new, old=b'\x00'):
    body = bytes([kind]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def error(text):
    body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(text) + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def kind(values):
    for v in values:
        if v is None:
            continue
        if isinstance(v, bool) or isinstance(v, int):
            return 'int' if all(v is None or -2**31 <= v < 2**31 for v in values) else 'bigint'
        if isinstance(v, float):
            return 'float'
        return 'str'
    return 'str'


def result_set(columns, rows):
    kinds = [kind([r[i] for r in rows]) for i in range(len(columns))]
    meta = b'\x81' + struct.pack('<H', len(columns))
    for name, k in zip(columns, kinds):
        meta += struct.pack('<IH', 0, 0x0001)
        if k == 'int':
            meta += b'\x26\x04'
        elif k == 'bigint':
            meta += b'\x26\x08'
        elif k == 'float':
            meta += b'\x6d\x08'
        else:
            meta += b'\xe7' + struct.pack('<H', 8000) + COLLATION
        meta += b_varchar(name)
    data = b''
    for row in rows:
        data += b'\xd1'
        for v, k in zip(row, kinds):
            if v is None:
                data += b'\xff\xff' if k == 'str' else b'\x00'
            elif k == 'int':
                data += b'\x04' + struct.pack('<i', int(v))
            elif k == 'bigint':
                data += b'\x08' + struct.pack('<q', int(v))
            elif k == 'float':
                data += b'\x08' + struct.pack('<d', float(v))
            else:
                raw = str(v).encode('utf-16-le')
                data += struct.pack('<H', len(raw)) + raw
    return meta + data + done(0x10, len(rows))


def answer(sql):
    log(sql)
    try:
        with open(ANSWERS, encoding='utf-8') as f:
            entries = json.load(f)
    except (OSError, ValueError):
        entries = []
    for e in entries:
        if re.search(e['match'], sql, re.I | re.S):
            if 'error' in e:
                return error(e['error']) + done(0x02)
            return result_set(e['columns'], e.get('rows', []))
    return done()


def rpc_sql(payload):
    p = struct.unpack_from('<I', payload, 0)[0]
    (n,) = struct.unpack_from('<H', payload, p)
    p += 2 + (2 if n == 0xFFFF else n * 2) + 2
    p += 1 + payload[p] * 2 + 1          # parameter name, status flags
    tp = payload[p]
    if tp == 0x63:                      # ntext: max length, collation, then 4-byte length
        (ln,) = struct.unpack_from('<i', payload, p + 10)
        return payload[p + 14:p + 14 + ln].decode('utf-16-le')
    if tp != 0xE7:
        return ''
    (maxlen,) = struct.unpack_from('<H', payload, p + 1)
    p += 1 + 2 + 5
    if maxlen == 0xFFFF:                # PLP: total length, then chunks
        p += 8
        out = b''
        while True:
            (c,) = struct.unpack_from('<I', payload, p)
            p += 4
            if c == 0:
                break
            out += payload[p:p + c]
            p += c
        return out.decode('utf-16-le')
    (ln,) = struct.unpack_from('<H', payload, p)
    return payload[p + 2:p + 2 + ln].decode('utf-16-le')


class Handler(socketserver.BaseRequestHandler):
    def read(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def message(self):
        payload, kind_ = b'', None
        while True:
            head = self.read(8)
            kind_ = head[0]
            payload += self.read(struct.unpack('>H', head[2:4])[0] - 8)
            if head[1] & 0x01:
                return kind_, payload

    def send(self, payload):
        size = 4096 - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for i, c in enumerate(chunks):
            last = 0x01 if i == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack('>BBHHBB', 0x04, last, len(c) + 8, 0, (i + 1) % 256, 0) + c)

    def handle(self):
        try:
            while True:
                kind_, payload = self.message()
                if kind_ == 0x12:
                    opts = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'),
                            (0x03, b'\x00\x00\x00\x00'), (0x04, b'\x00')]
                    offset, head, data = len(opts) * 5 + 1, b'', b''
                    for token, value in opts:
                        head += struct.pack('>BHH', token, offset + len(data), len(value))
                        data += value
                    self.send(head + b'\xff' + data)
                elif kind_ == 0x10:
                    def field(at):
                        ib, cch = struct.unpack_from('<HH', payload, at)
                        return payload[ib:ib + cch * 2].decode('utf-16-le')
                    user, database = field(40), field(68)
                    log('LOGIN user=%s database=%s' % (user, database))
                    ack = struct.pack('<B', 1) + bytes([0x74, 0, 0, 0x04]) + b_varchar('stub') + bytes([15, 0, 0, 0])
                    self.send(b'\xad' + struct.pack('<H', len(ack)) + ack
                              + envchange(1, b_varchar(database or 'master'))
                              + envchange(4, b_varchar('4096'), b_varchar('4096'))
                              + envchange(7, bytes([5]) + COLLATION)
                              + done())
                elif kind_ == 0x01:
                    skip = struct.unpack_from('<I', payload, 0)[0]
                    self.send(answer(payload[skip:].decode('utf-16-le')))
                elif kind_ == 0x03:
                    self.send(answer(rpc_sql(payload)))
                elif kind_ == 0x06:
                    self.send(done(0x20))
                else:
                    self.send(done())
        except (EOFError, ConnectionError):
            pass


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    Server(('127.0.0.1', PORT), Handler).serve_forever()
