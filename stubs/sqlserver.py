#!/usr/bin/env python3
"""SQL Server stand-in: a small TDS server for SyncDB's SqlClient on this machine.

Not SQL Server. It listens on 127.0.0.1, answers the TDS login, SQL batches and sp_executesql
RPCs, and hands every statement to SQLite: each login's database name is the SQLite file
<data folder>/<name>.db. T-SQL that SQLite does not take and that SyncDB sends is rewritten.

    python3 stubs/sqlserver.py PORT DATA_FOLDER
"""
import os
import re
import socketserver
import sqlite3
import struct
import sys
import threading
import time

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET = 4096


def us_varchar(text):
    data = text.encode('utf-16-le')
    return struct.pack('<H', len(text)) + data


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status=0x00, count=0, token=0xFD, curcmd=0xC1):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('stand-in') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def rewrite(sql):
    """UPDATE t SET t.col = v FROM t, u WHERE c  ->  UPDATE t SET col = v WHERE rowid IN (SELECT t.rowid FROM t, u WHERE c)"""
    m = re.match(r'\s*UPDATE\s+(\w+)\s+SET\s+\1\.(\w+)\s*=\s*(.*?)\s+FROM\s+(.*?)\s+WHERE\s+(.*)$', sql, re.I | re.S)
    if m:
        table, column, value, tables, where = m.groups()
        return 'UPDATE %s SET %s = %s WHERE rowid IN (SELECT %s.rowid FROM %s WHERE %s)' % (table, column, value, table, tables, where)
    return sql


def column_type(values):
    """TYPE_INFO chosen from a column's values, with the encoder of one value."""
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, int) for v in present):
        size = 4 if all(-2**31 <= v < 2**31 for v in present) else 8
        fmt = '<i' if size == 4 else '<q'
        return bytes([0x26, size]), lambda v: b'\x00' if v is None else bytes([size]) + struct.pack(fmt, v)
    if present and all(isinstance(v, (int, float)) for v in present):
        return bytes([0x6D, 8]), lambda v: b'\x00' if v is None else b'\x08' + struct.pack('<d', v)
    if present and all(isinstance(v, bytes) for v in present):
        return bytes([0xA5]) + struct.pack('<H', 8000), lambda v: b'\xff\xff' if v is None else struct.pack('<H', len(v)) + v
    if any(len(str(v)) > 4000 for v in present):
        def plp(v):
            if v is None:
                return b'\xff' * 8
            data = str(v).encode('utf-16-le')
            return struct.pack('<QI', len(data), len(data)) + data + b'\x00\x00\x00\x00'
        return bytes([0xE7, 0xFF, 0xFF]) + COLLATION, plp
    return bytes([0xE7]) + struct.pack('<H', 8000) + COLLATION, \
        lambda v: b'\xff\xff' if v is None else struct.pack('<H', len(str(v)) * 2) + str(v).encode('utf-16-le')


def result_set(cursor):
    names = [d[0] for d in cursor.description]
    rows = cursor.fetchall()
    types = [column_type([row[i] for row in rows]) for i in range(len(names))]
    out = bytearray(struct.pack('<BH', 0x81, len(names)))
    for name, (info, _) in zip(names, types):
        out += struct.pack('<IH', 0, 0x0001) + info + b_varchar(name)
    for row in rows:
        out.append(0xD1)
        for value, (_, encode) in zip(row, types):
            out += encode(value)
    return bytes(out), len(rows)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, chars):
        return self.take(chars * 2).decode('utf-16-le')


def rpc_parameters(reader):
    """sp_executesql's statement and its named values, read from an RPC request."""
    name_length = reader.unpack('<H')
    if name_length == 0xFFFF:
        reader.unpack('<H')
    else:
        reader.text(name_length)
    reader.unpack('<H')
    values = []
    while reader.pos < len(reader.data):
        name = reader.text(reader.unpack('<B'))
        reader.unpack('<B')
        kind = reader.unpack('<B')
        if kind == 0x26:
            reader.unpack('<B')
            size = reader.unpack('<B')
            value = None if size == 0 else struct.unpack({1: '<b', 2: '<h', 4: '<i', 8: '<q'}[size], reader.take(size))[0]
        elif kind == 0xE7:
            reader.take(7)
            size = reader.unpack('<H')
            value = None if size == 0xFFFF else reader.take(size).decode('utf-16-le')
        else:
            raise ValueError('parameter type 0x%02X is not served' % kind)
        values.append((name, value))
    statement = values[0][1]
    return statement, {name.lstrip('@'): value for name, value in values[2:]}


class Session(socketserver.BaseRequestHandler):
    def receive(self):
        kind, data = None, b''
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            data += self.read(length - 8)
            if status & 0x01:
                return kind, data

    def read(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return b''
            data += chunk
        return data

    def send(self, payload):
        chunks = [payload[i:i + PACKET - 8] for i in range(0, len(payload), PACKET - 8)] or [b'']
        for i, chunk in enumerate(chunks):
            status = 0x01 if i == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack('>BBHHBB', 0x04, status, len(chunk) + 8, 0, i + 1, 0) + chunk)

    def handle(self):
        self.db = None
        while True:
            kind, data = self.receive()
            if kind is None:
                break
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                self.send(self.login(data))
            elif kind == 0x01:
                reader = Reader(data)
                reader.take(reader.unpack('<I') - 4)
                self.send(self.execute(reader.text((len(data) - reader.pos) // 2), {}, False))
            elif kind == 0x03:
                reader = Reader(data)
                reader.take(reader.unpack('<I') - 4)
                try:
                    statement, parameters = rpc_parameters(reader)
                except Exception as e:
                    self.send(error(str(e)) + done(0x02, token=0xFE))
                    continue
                self.send(self.execute(statement, parameters, True))
            elif kind == 0x06:
                self.send(done(0x20))
        if self.db:
            self.db.close()

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00')]
        offset = len(options) * 5 + 1
        head, body = b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, data):
        offset, length = struct.unpack('<HH', data[68:72])
        database = data[offset:offset + length * 2].decode('utf-16-le') or 'master'
        self.db = sqlite3.connect(os.path.join(self.server.folder, database + '.db'), timeout=30, isolation_level=None)
        env = b'\x01' + b_varchar(database) + b_varchar('')
        collation = b'\x07' + bytes([5]) + COLLATION + b'\x00'
        ack = b'\x01' + struct.pack('>I', 0x74000004) + b_varchar('stand-in') + bytes([15, 0, 0x07, 0xD0])
        return (struct.pack('<BH', 0xE3, len(env)) + env + struct.pack('<BH', 0xE3, len(collation)) + collation
                + struct.pack('<BH', 0xAD, len(ack)) + ack + done())

    def execute(self, sql, parameters, rpc):
        try:
            cursor = self.db.execute(rewrite(sql), parameters)
            if cursor.description:
                (out, count), command = result_set(cursor), 0xC1
            else:
                out, count, command = b'', max(cursor.rowcount, 0), 0xC3
        except Exception as e:
            return error(str(e)) + done(0x02, token=0xFE if rpc else 0xFD)
        if rpc:
            return out + done(0x11, count, 0xFF, command) + b'\x79' + struct.pack('<i', 0) + done(0x00, 0, 0xFE)
        return out + done(0x10, count, curcmd=command)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def watch(parent):
    """Ends the stand-in once the program that started it has gone."""
    while os.getppid() == parent:
        time.sleep(1)
    os._exit(0)


if __name__ == '__main__':
    threading.Thread(target=watch, args=(os.getppid(),), daemon=True).start()
    server = Server(('127.0.0.1', int(sys.argv[1])), Session)
    server.folder = sys.argv[2]
    os.makedirs(server.folder, exist_ok=True)
    server.serve_forever()
