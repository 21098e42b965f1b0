// A small stand-in for Microsoft SQL Server, for the example and the tests of the data access layer.
// It listens on 127.0.0.1, speaks TDS 7.4 without encryption to System.Data.SqlClient (SQL batches, RPC calls
// of stored procedures, result sets, row counts, return status, errors as ERROR tokens), and hands the T-SQL
// to SQLite through Sql.cs. It is not SQL Server: only what the project's code and School.sql send is taken.
// Start: dotnet run --project stubs/SqlServer -- <port> <data folder> [<database> <script.sql>]
// The script, if given, is run into a new database of that name first, batch by batch (GO lines), as sqlcmd would.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

Sql.Folder = args[1];
Directory.CreateDirectory(Sql.Folder);
if (args.Length > 3)
{
    File.Delete(Path.Combine(Sql.Folder, args[2] + ".db"));
    using var db = Sql.Open(args[2], true);
    foreach (var batch in Regex.Split(File.ReadAllText(args[3]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        if (batch.Trim() != "")
            Sql.Run(db, batch, null);
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client).Serve()) { IsBackground = true }.Start();
}

class Session(TcpClient client)
{
    readonly NetworkStream stream = client.GetStream();
    readonly MemoryStream output = new();
    SqliteConnection? db;
    int packetSize = 4096;

    public void Serve()
    {
        try
        {
            while (ReadMessage() is var (type, data) && data != null)
            {
                switch (type)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Request(data, false); break;
                    case 0x03: Request(data, true); break;
                    // An attention gets only an acknowledging DONE. Each request here runs to the
                    // end before the next message is read, whereas SQL Server cancels the batch in
                    // progress.
                    case 0x06: Done(0xFD, 0x20, 0); break;
                }
                Send();
            }
        }
        catch (IOException) { }
        finally { db?.Dispose(); client.Dispose(); }
    }

    (int, byte[]?) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!ReadFull(header)) return (0, null);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFull(body)) return (0, null);
            message.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
        }
    }

    bool ReadFull(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    void Send()
    {
        var data = output.ToArray();
        output.SetLength(0);
        for (int at = 0, id = 1; at < data.Length; id++)
        {
            int n = Math.Min(packetSize - 8, data.Length - at), length = n + 8;
            stream.Write([0x04, (byte)(at + n == data.Length ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, (byte)id, 0]);
            stream.Write(data, at, n);
            at += n;
        }
    }

    void Prelogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; the data begins after 5 entries and 0xFF
        byte[][] options = [[15, 0, 0x07, 0xD0, 0, 0], [0x02], [0], [], [0]];
        int offset = 26;
        for (byte i = 0; i < options.Length; offset += options[i].Length, i++)
            Bytes(i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
        Bytes(0xFF);
        foreach (var o in options) Bytes(o);
    }

    /// <summary>
    /// The user name and password in the login are never read, so any login to an existing database
    /// succeeds, unlike SQL Server, which checks them.
    /// </summary>
    void Login(byte[] data)
    {
        packetSize = BitConverter.ToInt32(data, 8);
        string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        try { db = Sql.Open(database, false); }
        catch (SqliteException) { Error(4060, $"Cannot open database \"{database}\" requested by the login.", 0xFD); return; }
        Token(0xAD, [1, 0x74, 0, 0, 4, .. BVarChar("Microsoft SQL Server"), 15, 0, 0x07, 0xD0]);
        Token(0xE3, [1, .. BVarChar(database), .. BVarChar("master")]);
        Token(0xE3, [7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0]);
        Done(0xFD, 0, 0);
    }

    void Request(byte[] data, bool rpc)
    {
        int at = BitConverter.ToInt32(data, 0);
        try
        {
            if (db == null) throw new SqlError(4060, "Not logged in.");
            List<Table> tables;
            int count;
            if (!rpc)
                (tables, count) = Sql.Run(db, Encoding.Unicode.GetString(data, at, data.Length - at), null);
            else
            {
                int length = BitConverter.ToUInt16(data, at);
                // Only a dbo. prefix and brackets are removed before the lookup, so other
                // schema-qualified names are not resolved as SQL Server would resolve them.
                string name = Encoding.Unicode.GetString(data, at + 2, length * 2).Replace("dbo.", "").Trim('[', ']');
                at += 2 + length * 2 + 2;
                var pars = new Dictionary<string, object?>();
                while (at < data.Length)
                {
                    string parameter = Encoding.Unicode.GetString(data, at + 1, data[at] * 2);
                    at += 1 + data[at] * 2 + 1;
                    pars[parameter] = Value(data, ref at);
                }
                string body = Sql.ProcBody(db, name) ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
                (tables, count) = Sql.Run(db, body, pars);
            }
            foreach (var table in tables)
            {
                Results(table);
                Done(rpc ? 0xFF : 0xFD, 0x11, table.Rows.Count);
            }
            // The return status sent is always 0, whatever the procedure's RETURN gives, unlike
            // SQL Server, which sends the returned value.
            if (rpc) Token(0x79, BitConverter.GetBytes(0), false);
            Done(rpc ? 0xFE : 0xFD, 0x10, count);
        }
        catch (Exception e)
        {
            // An error discards any result sets already built for the request, whereas SQL Server
            // would have sent the earlier ones before the error.
            output.SetLength(0);
            // Every error other than a foreign-key violation gets the number 50000, not the number
            // SQL Server gives for that error.
            int number = e switch { SqlError s => s.Number, SqliteException { SqliteExtendedErrorCode: 787 } => 547, _ => 50000 };
            Error(number, e.Message, rpc ? 0xFE : 0xFD);
        }
    }

    /// <summary>A parameter's value in an RPC call: its TYPE_INFO, then the value.</summary>
    static object? Value(byte[] d, ref int at)
    {
        byte type = d[at++];
        if (type is 0x26 or 0x68 or 0x6D or 0x6F)
        {
            int n = d[at + 1];
            at += 2 + n;
            int v = at - n;
            return n == 0 ? null : type switch
            {
                0x26 => n switch { 1 => d[v], 2 => BitConverter.ToInt16(d, v), 4 => BitConverter.ToInt32(d, v), _ => BitConverter.ToInt64(d, v) },
                0x68 => d[v] != 0,
                0x6D => n == 4 ? BitConverter.ToSingle(d, v) : BitConverter.ToDouble(d, v),
                _ => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, v)).AddMilliseconds(BitConverter.ToInt32(d, v + 4) / 0.3)
                    .ToString("yyyy-MM-dd HH:mm:ss.fff"),
            };
        }
        if (type is not (0xE7 or 0xEF or 0xA7 or 0xAF))
            throw new SqlError(50000, $"The stand-in takes no parameter of type 0x{type:X2}.");
        var encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
        at += 2 + 5;
        int length = BitConverter.ToUInt16(d, at);
        at += 2;
        if (length == 0xFFFF) return null;
        at += length;
        return encoding.GetString(d, at - length, length);
    }

    void Results(Table table)
    {
        var meta = new List<byte> { (byte)table.Names.Length, (byte)(table.Names.Length >> 8) };
        for (int i = 0; i < table.Names.Length; i++)
        {
            meta.AddRange(new byte[] { 0, 0, 0, 0, 1, 0 });
            meta.AddRange(table.Kinds[i] switch
            {
                'I' => [0x26, 4], 'L' => [0x26, 8], 'B' => [0x68, 1], 'F' => [0x6D, 8], 'D' => [0x6F, 8],
                _ => new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 },
            });
            meta.AddRange(BVarChar(table.Names[i]));
        }
        Token(0x81, meta.ToArray(), false);
        foreach (var row in table.Rows)
        {
            Bytes(0xD1);
            for (int i = 0; i < row.Length; i++)
                Bytes(Encode(table.Kinds[i], row[i]));
        }
    }

    static byte[] Encode(char kind, object? value)
    {
        if (value is null or DBNull)
            return kind == 'S' ? [0xFF, 0xFF] : [0];
        switch (kind)
        {
            case 'I': return [4, .. BitConverter.GetBytes(Convert.ToInt32(value))];
            case 'L': return [8, .. BitConverter.GetBytes(Convert.ToInt64(value))];
            case 'B': return [1, (byte)(Convert.ToInt64(value) != 0 ? 1 : 0)];
            case 'F': return [8, .. BitConverter.GetBytes(Convert.ToDouble(value))];
            case 'D':
                var date = DateTime.Parse(value.ToString()!, System.Globalization.CultureInfo.InvariantCulture);
                return [8, .. BitConverter.GetBytes((date.Date - new DateTime(1900, 1, 1)).Days),
                    .. BitConverter.GetBytes((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3))];
            default:
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                return [(byte)text.Length, (byte)(text.Length >> 8), .. text];
        }
    }

    void Error(int number, string message, int done)
    {
        var text = Encoding.Unicode.GetBytes(message);
        Token(0xAA, [.. BitConverter.GetBytes(number), 1, 16, (byte)message.Length, (byte)(message.Length >> 8), .. text,
            .. BVarChar("SqlServer"), 0, 0, 0, 0, 0]);
        Done(done, 0x02, 0);
    }

    void Done(int token, int status, long count) =>
        Token((byte)token, [(byte)status, (byte)(status >> 8), 0, 0, .. BitConverter.GetBytes(count)], false);

    void Token(byte token, byte[] body, bool withLength = true)
    {
        Bytes(token);
        if (withLength) Bytes((byte)body.Length, (byte)(body.Length >> 8));
        Bytes(body);
    }

    void Bytes(params byte[] bytes) => output.Write(bytes);

    static byte[] BVarChar(string s) => [(byte)Math.Min(s.Length, 255), .. Encoding.Unicode.GetBytes(s.Length > 255 ? s[..255] : s)];
}
