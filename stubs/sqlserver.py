"""Stand-in for SQL Server, not the real one: on 127.0.0.1 it answers over TDS the queries SMO sends for SMOUtility's
jobs (../shared/sql-server-stand-in.md), any other with a bare DONE, from FOLDER: each subfolder a database, each
NAME.sql in it the CREATE PROCEDURE text of dbo.NAME. Any login goes.
Start: python3 stubs/sqlserver.py FOLDER [PORT=1433]"""
import os, re, socket, struct, sys, threading

ROOT, HOST = sys.argv[1], socket.gethostname()
COLL, COLLATION = bytes.fromhex('0904d00034'), 'SQL_Latin1_General_CP1_CI_AS'
TYPES = {'s': b'\xe7\x40\x1f' + COLL, 4: b'\x26\x04', 1: b'\x68\x01'}  # nvarchar, int, bit


def bv(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def rs(names, rows, more=0):
    types = [1 if isinstance(v, bool) else 4 if isinstance(v, int) else 's' for v in (rows or [names])[0]]
    out = struct.pack('<BH', 0x81, len(names)) + b''.join(b'\0' * 4 + b'\1\0' + TYPES[t] + bv(n)
                                                          for n, t in zip(names, types))
    for r in rows:
        out += b'\xd1' + b''.join(bytes([t]) + v.to_bytes(t, 'little', signed=True) if t != 's' else
                                  struct.pack('<H', 2 * len(v)) + v.encode('utf-16le') for t, v in zip(types, r))
    return out + done(0x10 | more, len(rows))


def done(status=0, count=0):
    return struct.pack('<BHHQ', 0xfd, status, 0xc1, count)


def dbs():
    return sorted(d for d in os.listdir(ROOT) if os.path.isdir(os.path.join(ROOT, d)))


def procs(db):
    return sorted(f[:-4] for f in os.listdir(os.path.join(ROOT, db)) if f.endswith('.sql'))


def text(db, sp):
    return open(os.path.join(ROOT, db, sp + '.sql')).read()


def like(pattern, s):  # SMO writes a literal c as [c]
    return re.fullmatch(''.join({'%': '.*', '_': '.'}.get(b, re.escape(a or b)) for a, b in re.findall(
        r"\[(.)\]|(.)", pattern.replace("''", "'"), re.S)), s, re.I | re.S)


def row(q, cols, db, sp=None):
    # the columns cols that q names, of database db or of its procedure sp; bit ones false unless set
    v = dict(Name=sp or db, DatabaseName=db, DatabaseName2=db, Collation=COLLATION, DefaultSchema='dbo',
             CatalogCollation=0, ContainmentType=0)
    if sp:
        v.update(Schema='dbo', ExecutionContext=1, ImplementationType=1, AnsiNullsStatus=True,
                 QuotedIdentifierStatus=True, Definition=text(db, sp), StoredProcedure_Urn="Server[@Name='%s']/"
                 "Database[@Name='%s']/StoredProcedure[@Name='%s' and @Schema='dbo']" % (HOST, db, sp))
    return [v.get(n, False if n.startswith('Is') or 'AS bit) AS [%s]' % n in q else '') for n in cols]


def answer(q, p, c):
    if q.startswith('use ['):
        c['db'] = q[5:-1]
        return done()
    if "N'EDITION'" in q:
        return (rs('DatabaseEngineType Edition EditionID DatabaseEngineEdition ProductVersion MicrosoftVersion '
                   'IsFabricServer Collation'.split(), [(1, 'Developer Edition', -2117995310, 3,
                                                         '16.0.1000.6', 16 << 24 | 1000, 0, COLLATION)], 1)
                + rs(['host_platform'], [('Linux',)], 1) + rs(['ConnectionProtocol'], [('TCP',)]))
    if "N'servername'" in q:
        return rs([''], [(HOST,)])
    if 'has_dbaccess(' in q:
        return rs([''], [('true',)])
    if 'COLLATIONPROPERTY(' in q:
        return rs(['', ''], [(1033, 196609)])
    cols = re.findall(r'AS \[(\w+)\]', q)
    m, t = re.search(r'name=(@\w+)', q), re.search(r"like N'((?:[^']|'')*)'", q)
    if re.search('all_parameters|numbered_procedures', q):
        return rs(cols, [])
    if 'sys.databases AS dtb' in q:
        return rs(cols, [row(q, cols, d) for d in dbs() if not m or d == p[m[1]]])
    if 'sys.all_objects AS sp' in q:
        return rs(cols, [row(q, cols, c['db'], sp) for sp in procs(c['db'])
                         if (not m or sp == p[m[1]]) and (not t or like(t[1], text(c['db'], sp)))])
    return rs(cols, [row(q, cols, c['db'])]) if cols else done()


def params(d):  # an RPC's statement, and its parameters by name
    i, p = 6, []
    while i < len(d):
        name, i = d[i + 1:i + 1 + 2 * d[i]].decode('utf-16le'), i + 12 + 2 * d[i]
        n = struct.unpack('<H', d[i - 2:i])[0]
        p, i = p + [(name, d[i:i + n].decode('utf-16le'))], i + n
    return p[0][1], dict(p)


def serve(s):
    f, c = s.makefile('rb'), {'db': 'master'}
    while True:
        d, status = b'', 0
        while not status & 1:
            h = f.read(8)
            if len(h) < 8:
                return s.close()
            t, status, n = struct.unpack('>BBH', h[:4])
            d += f.read(n - 8)
        if t == 0x12:
            out = bytes.fromhex('00000b0006 0100110001 ff 100003e80000 02')
        elif t == 0x10:
            ack = b'\1\x74\0\0\4' + bv('Stand-in') + bytes([16, 0, 3, 232])
            out = b'\xe3\x08\0\7\5' + COLL + b'\0\xad' + struct.pack('<H', len(ack)) + ack + done()
        elif t == 6:
            out = done(0x20)
        else:
            h = struct.unpack('<I', d[:4])[0]
            out = answer(d[h:].decode('utf-16le'), {}, c) if t == 1 else answer(*params(d[h:]), c)
        for i in range(0, len(out), 4088):
            s.sendall(struct.pack('>BBHHBB', 4, i + 4088 >= len(out), len(out[i:i + 4088]) + 8, 0, 1, 0)
                      + out[i:i + 4088])


server = socket.create_server(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 1433))
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
