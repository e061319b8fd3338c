// SQL Server stand-in: a small TDS server (written from the MS-TDS protocol pages) on 127.0.0.1
// that stores each database as a SQLite file in its data folder. It serves what SqlClient needs:
// PRELOGIN without encryption, any LOGIN7, SQL batches and sp_executesql RPCs run on SQLite,
// rows sent as NVARCHAR text. T-SQL's procedural batches are not run: it says so in an INFO message.
// Usage: SqlServer [port=1433] [data folder=data]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
var dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
Directory.CreateDirectory(dataDir);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, databases in {dataDir}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client.GetStream(), dataDir).Run()) { IsBackground = true }.Start();
}

class Session(NetworkStream stream, string dataDir)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    SqliteConnection db;
    string dbName = "master";

    public void Run()
    {
        try
        {
            for (var (type, msg) = Read(); msg != null; (type, msg) = Read())
                Send(Handle(type, msg));
        }
        catch (IOException) { }
        finally { db?.Dispose(); stream.Dispose(); }
    }

    (byte, byte[]) Read()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (stream.ReadAtLeast(header, 8, false) < 8) return (0, null);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
            if ((header[1] & 1) != 0) return (header[0], message.ToArray());
        }
    }

    void Send(byte[] data)
    {
        for (int offset = 0; ; offset += 4088)
        {
            int n = Math.Min(4088, data.Length - offset);
            bool last = offset + n == data.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
            stream.Write(data, offset, n);
            if (last) return;
        }
    }

    byte[] Handle(byte type, byte[] msg)
    {
        var tokens = new MemoryStream();
        var w = new BinaryWriter(tokens, Encoding.Unicode);
        switch (type)
        {
            case 0x12: // PRELOGIN: VERSION, ENCRYPTION = not supported
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                break;
            case 0x10: // LOGIN7
                int dbOffset = BitConverter.ToUInt16(msg, 68), dbLength = BitConverter.ToUInt16(msg, 70);
                if (dbLength > 0) dbName = Encoding.Unicode.GetString(msg, dbOffset, dbLength * 2);
                // SQLite creates a missing database file here, so a login to any database name
                // succeeds with an empty database; SQL Server refuses a login to a database it
                // does not have.
                db = new SqliteConnection("Foreign Keys=False;Data Source=" + Path.Combine(dataDir, dbName + ".db"));
                db.Open();
                Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, dbName); BVarChar(t, "master"); });
                Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                // The packet size is always reported as 4096, and Send cuts replies to fit it,
                // whatever size the client asked for; SQL Server reports the size it agreed with
                // the client.
                Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, "4096"); });
                Token(w, 0xAD, t =>
                {
                    t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    BVarChar(t, "SQL Server stand-in");
                    t.Write(new byte[] { 16, 0, 0, 1 });
                });
                Done(w, 0, 0, 0);
                break;
            case 0x01: // SQL batch, after ALL_HEADERS
                int headers = BitConverter.ToInt32(msg, 0);
                Run(w, Encoding.Unicode.GetString(msg, headers, msg.Length - headers), new());
                break;
            case 0x03: // RPC
                try { Rpc(w, msg); }
                catch (NotSupportedException e) { Message(w, 0xAA, 16, e.Message); Done(w, 2, 0, 0); }
                break;
            default:
                Message(w, 0xAA, 16, $"Message type 0x{type:X2} is not supported by the SQL Server stand-in");
                Done(w, 2, 0, 0);
                break;
        }
        return tokens.ToArray();
    }

    void Rpc(BinaryWriter w, byte[] msg)
    {
        int pos = BitConverter.ToInt32(msg, 0);
        int nameLength = BitConverter.ToUInt16(msg, pos);
        pos += 2;
        var proc = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(msg, pos) : Encoding.Unicode.GetString(msg, pos, nameLength * 2);
        pos += nameLength == 0xFFFF ? 4 : nameLength * 2 + 2;
        // Only sp_executesql is run; SQL Server executes any procedure that an RPC names.
        if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Message(w, 0xAA, 16, $"Procedure {proc} is not supported by the SQL Server stand-in; only sp_executesql is");
            Done(w, 2, 0, 0);
            return;
        }
        var values = new List<(string, object)>();
        while (pos < msg.Length)
        {
            var name = Encoding.Unicode.GetString(msg, pos + 1, msg[pos] * 2);
            pos += msg[pos] * 2 + 2;
            values.Add((name, ReadValue(msg, ref pos)));
        }
        Run(w, (string)values[0].Item2, values.Skip(2).ToList());
    }

    static object ReadValue(byte[] msg, ref int pos)
    {
        byte type = msg[pos++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
                int size = msg[pos + 1];
                pos += 2 + size;
                return size == 0 ? DBNull.Value : size == 8 ? BitConverter.ToInt64(msg, pos - 8) : size == 4 ? BitConverter.ToInt32(msg, pos - 4) : size == 2 ? BitConverter.ToInt16(msg, pos - 2) : msg[pos - 1];
            case 0xE7: // NVARCHAR
                bool plp = BitConverter.ToUInt16(msg, pos) == 0xFFFF;
                pos += 7;
                if (!plp)
                {
                    int length = BitConverter.ToUInt16(msg, pos);
                    pos += 2;
                    if (length == 0xFFFF) return DBNull.Value;
                    pos += length;
                    return Encoding.Unicode.GetString(msg, pos - length, length);
                }
                if (BitConverter.ToUInt64(msg, pos) == ulong.MaxValue) { pos += 8; return DBNull.Value; }
                var text = new MemoryStream();
                for (pos += 8; BitConverter.ToInt32(msg, pos) > 0; pos += 4 + BitConverter.ToInt32(msg, pos))
                    text.Write(msg, pos + 4, BitConverter.ToInt32(msg, pos));
                pos += 4;
                return Encoding.Unicode.GetString(text.ToArray());
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the SQL Server stand-in");
        }
    }

    void Run(BinaryWriter w, string sql, List<(string, object)> parameters)
    {
        // A batch that begins with EXEC is skipped here too, and it gets only an informational
        // message rather than an error; SQL Server would run it.
        if (Regex.IsMatch(sql, @"^\s*(declare|while|if|begin|exec|print)\b", RegexOptions.IgnoreCase))
        {
            Message(w, 0xAB, 0, "The SQL Server stand-in does not run T-SQL procedural batches; this batch was skipped.");
            Done(w, 0, 0, 0);
            return;
        }
        // SET IDENTITY_INSERT lines are removed rather than obeyed, as SQLite has no such setting;
        // on SQL Server they control explicit values for identity columns.
        sql = Regex.Replace(sql, @"^\s*set\s+identity_insert\s+\S+\s+(on|off)\s*;?", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Every table is listed under the schema main, whereas SQL Server's
        // INFORMATION_SCHEMA.TABLES gives each table's own schema, such as dbo.
        sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES", $"(SELECT '{dbName.Replace("'", "''")}' AS TABLE_CATALOG, 'main' AS TABLE_SCHEMA, name AS TABLE_NAME, " +
            "CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%')", RegexOptions.IgnoreCase);
        if (sql.Trim().Length == 0)
        {
            Done(w, 0, 0, 0);
            return;
        }
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                Token(w, 0x81, null);
                w.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0xFF, 0xFF });
                    w.Write(Collation);
                    BVarChar(w, reader.GetName(i));
                }
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (reader.IsDBNull(i)) { w.Write(ulong.MaxValue); continue; }
                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                        w.Write(0);
                    }
                }
                Done(w, 0x11, 0xC1, rows);
            } while (reader.NextResult());
            Done(w, (ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), 0, Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception e) when (e is SqliteException || e is InvalidOperationException)
        {
            Message(w, 0xAA, 16, e.Message);
            Done(w, 2, 0, 0);
        }
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        w.Write(token);
        if (body == null) return;
        var data = new MemoryStream();
        body(new BinaryWriter(data, Encoding.Unicode));
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void Message(BinaryWriter w, byte token, byte severity, string text) => Token(w, token, t =>
    {
        t.Write(50000);
        t.Write((byte)1);
        t.Write(severity);
        t.Write((ushort)text.Length);
        t.Write(Encoding.Unicode.GetBytes(text));
        BVarChar(t, "SQL Server stand-in");
        BVarChar(t, "");
        t.Write(1);
    });

    static void Done(BinaryWriter w, ushort status, ushort command, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }
}
