# Stand-in for SQL Server, for runs and tests here: speaks enough TDS for System.Data.SqlClient and runs the SQL on SQLite.
"""python3 stubs/sqlserver.py PORT FOLDER [SEED.sql]: each catalog is FOLDER/<catalog>.db, a new one filled by SEED.sql."""
import os, re, socketserver, sqlite3, struct, sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
STARTS = {'BEGIN', 'SELECT', 'INSERT', 'UPDATE', 'CREATE'}


def b_varchar(s):
    s = s[:255]
    return bytes([len(s)]) + s.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status, cmd=0, count=0):
    return struct.pack('<BHHQ', 0xFD, status, cmd, count)


def plp(data):
    return struct.pack('<QI', len(data), len(data)) + data + b'\0\0\0\0' if data else bytes(12)


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = None
        while True:
            head = self.recv(8)
            if not head:
                break
            kind, data = head[0], b''
            while True:
                data += self.recv(struct.unpack('>H', head[2:4])[0] - 8)
                if head[1] & 1:
                    break
                head = self.recv(8)
            if kind == 0x12:
                self.send(bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2]))
            elif kind == 0x10:
                self.login(data)
            elif kind in (1, 3):
                data = data[struct.unpack('<I', data[:4])[0]:]
                sql, params = (data.decode('utf-16-le'), {}) if kind == 1 else self.rpc(data)
                self.send(self.batch(sql, params))

    def recv(self, n):
        data = b''
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                return b''
            data += part
        return data

    def send(self, payload):
        for i in range(0, max(len(payload), 1), 4088):
            part = payload[i:i + 4088]
            last = 1 if i + 4088 >= len(payload) else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, 1, 0) + part)

    def login(self, data):
        offset, length = struct.unpack('<HH', data[68:72])
        path = os.path.join(FOLDER, data[offset:offset + 2 * length].decode('utf-16-le') + '.db')
        new = not os.path.exists(path)
        self.db = sqlite3.connect(path, isolation_level=None)
        if new and SEED:
            self.db.executescript(open(SEED, encoding='utf-8').read())
        self.db.create_function('OBJECT_ID', 1, self.object_id)
        self.db.create_function('OBJECTPROPERTY', 2, self.object_property)
        self.db.execute("CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name FROM main.sqlite_master")
        self.send(token(0xE3, bytes([7, 5]) + COLLATION + b'\0')
                  + token(0xAD, b'\1\x74\0\0\4' + b_varchar('sqlite') + bytes(4)) + done(0))

    def object_id(self, name):
        row = self.db.execute("SELECT rowid FROM main.sqlite_master WHERE name = ? COLLATE NOCASE",
                              (re.sub(r'[\[\]]', '', name).split('.')[-1],)).fetchone()
        return row and row[0]

    def object_property(self, oid, prop):
        row = self.db.execute("SELECT type FROM main.sqlite_master WHERE rowid = ?", (oid,)).fetchone()
        return int(prop == 'IsUserTable' and row is not None and row[0] == 'table')

    def rpc(self, data):
        pos = 6 if data[:2] == b'\xff\xff' else 4 + 2 * struct.unpack('<H', data[:2])[0]
        values = []
        while pos < len(data):
            n = data[pos]
            name = data[pos + 1:pos + 1 + 2 * n].decode('utf-16-le')
            kind = data[pos + 2 + 2 * n]
            pos += 3 + 2 * n
            if kind == 0x26:
                pos += 1
                n = data[pos]
                value = int.from_bytes(data[pos + 1:pos + 1 + n], 'little', signed=True) if n else None
                pos += 1 + n
            elif kind == 0x63 or kind == 0xE7:
                plp = kind == 0xE7 and data[pos:pos + 2] == b'\xff\xff'
                pos += 9 if kind == 0x63 else 7
                if kind == 0x63:
                    n = struct.unpack('<i', data[pos:pos + 4])[0]
                    raw, pos = (data[pos + 4:pos + 4 + n], pos + 4 + n) if n >= 0 else (None, pos + 4)
                elif plp:
                    raw, pos = (None, pos + 8) if data[pos:pos + 8] == b'\xff' * 8 else (b'', pos + 8)
                    while raw is not None:
                        n = struct.unpack('<I', data[pos:pos + 4])[0]
                        raw, pos = raw + data[pos + 4:pos + 4 + n], pos + 4 + n
                        if n == 0:
                            break
                else:
                    n = struct.unpack('<H', data[pos:pos + 2])[0]
                    raw, pos = (None, pos + 2) if n == 0xFFFF else (data[pos + 2:pos + 2 + n], pos + 2 + n)
                value = None if raw is None else raw.decode('utf-16-le')
            else:
                raise ValueError('parameter type 0x%02x' % kind)
            values.append((name, value))
        return values[0][1], {name.lstrip('@'): value for name, value in values[2:]}

    def batch(self, sql, params):
        sql = re.sub(r"\bN'", "'", sql)
        sql = re.sub(r'\[?dbo\]?\.|\((?i:max)\)', '', sql)
        depth, tokens = 0, []
        for m in re.finditer(r"'(?:[^']|'')*'|\[[^\]]*\]|[@\w]+|\S", sql):
            word = m.group().upper()
            depth -= word == ')'
            tokens.append((word, depth, m.start(), m.end()))
            depth += word == '('
        out, i = [], 0
        try:
            while i < len(tokens):
                i = self.run(sql, tokens, i, True, params, out)
        except sqlite3.Error as e:
            message = str(e)
            body = struct.pack('<IBBH', 208, 1, 16, len(message)) + message.encode('utf-16-le')
            return b''.join(out) + token(0xAA, body + b_varchar('sqlite') + b_varchar('') + bytes(4)) + done(2)
        return b''.join(out) + done(0)

    def run(self, sql, tokens, i, go, params, out):
        """Runs (when go) the statement at tokens[i] and returns the index after it."""
        word = tokens[i][0]
        if word == 'BEGIN':
            i += 1
            while tokens[i][0] != 'END':
                i = self.run(sql, tokens, i, go, params, out)
            return i + 1
        if word == 'IF':
            j = i + 1
            while tokens[j][1] > 0 or tokens[j][0] not in STARTS:
                j += 1
            yes = go and bool(self.db.execute('SELECT ' + sql[tokens[i + 1][2]:tokens[j - 1][3]], params).fetchone()[0])
            i = self.run(sql, tokens, j, yes, params, out)
            if i < len(tokens) and tokens[i][0] == 'ELSE':
                i = self.run(sql, tokens, i + 1, go and not yes, params, out)
            return i
        j = i
        while j < len(tokens) and tokens[j][0] != ';' and (tokens[j][1] > 0 or tokens[j][0] not in ('IF', 'ELSE', 'END')):
            j += 1
        if go and j > i:
            out.append(self.execute(sql[tokens[i][2]:tokens[j - 1][3]], params))
        return j + (j < len(tokens) and tokens[j][0] == ';')

    def execute(self, statement, params):
        cursor = self.db.execute(statement, params)
        if cursor.description is None:
            return done(0x11, 0xC3, cursor.rowcount) if cursor.rowcount >= 0 else done(1)
        rows = cursor.fetchall()
        columns, meta = [], struct.pack('<H', len(cursor.description))
        for i, d in enumerate(cursor.description):
            kinds = {type(r[i]) for r in rows} - {type(None)}
            kind = int if kinds == {int} else float if kinds and kinds <= {int, float} else str
            columns.append(kind)
            meta += bytes(4) + b'\1\0' + {int: b'\x26\x08', float: b'\x6d\x08', str: b'\xe7\xff\xff' + COLLATION}[kind] + b_varchar(d[0])
        out = [b'\x81' + meta]
        for r in rows:
            out.append(b'\xd1')
            for kind, v in zip(columns, r):
                if v is None:
                    out.append(b'\xff' * 8 if kind == str else b'\0')
                elif kind == str:
                    out.append(plp(str(v).encode('utf-16-le')))
                else:
                    out.append(b'\x08' + struct.pack('<q' if kind == int else '<d', v))
        return b''.join(out) + done(0x11, 0xC1, len(rows))


if __name__ == '__main__':
    FOLDER, SEED = sys.argv[2], sys.argv[3] if len(sys.argv) > 3 else None
    os.makedirs(FOLDER, exist_ok=True)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
