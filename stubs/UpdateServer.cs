// Stand-in for the update web server www.updates.example and its SQL Server database, for runs and tests here.
// One port on 127.0.0.1 serves both: HTTP GETs (reached through http_proxy) for versionConn.xml and the patch files,
// and the small part of SQL Server's TDS protocol that System.Data.SqlClient needs to run sp_executesql,
// whose statement and nvarchar parameters go unchanged to SQLite.
// Arguments: [data file (stubs/data.sql)] [patch folder (stubs/patches)]; paths are relative to the repository root.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

const int port = 8380;
string dataFile = args.Length > 0 ? args[0] : "stubs/data.sql";
string patchDir = args.Length > 1 ? args[1] : "stubs/patches";
byte[] collation = { 9, 4, 0xD0, 0, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
const string serverName = "stand-in";

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
foreach (string file in new[] { "src/schema.sql", dataFile })
{
    var load = db.CreateCommand();
    load.CommandText = File.ReadAllText(file);
    load.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Update server stand-in on 127.0.0.1:{port}, data {dataFile}, patches {patchDir}");
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
    using (client)
    {
        try
        {
            byte[] first = new byte[1];
            client.Client.Receive(first, SocketFlags.Peek);
            if (first[0] == 'G')
                ServeHttp(client.GetStream());
            else
                ServeTds(client.GetStream());
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException) { }
    }
}

void ServeHttp(NetworkStream s)
{
    var reader = new StreamReader(s, Encoding.ASCII);
    string target = reader.ReadLine()!.Split(' ')[1]; // absolute when it comes through a proxy
    while (reader.ReadLine() is { Length: > 0 }) { }
    string path = Uri.UnescapeDataString(new Uri(new Uri("http://localhost"), target).AbsolutePath);
    string file = Path.Combine(patchDir, path.Replace("/updatePatch/", ""));
    byte[]? body = path == "/updatePatch/versionConn.xml" ? Encoding.UTF8.GetBytes(VersionConn())
        : path.StartsWith("/updatePatch/") && File.Exists(file) ? File.ReadAllBytes(file) : null;
    string status = body == null ? "404 Not Found" : "200 OK";
    s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
    if (body != null)
        s.Write(body);
}

// The connection string of this stand-in, DES-encrypted with the key and IV that the library decrypts with.
string VersionConn()
{
    byte[] key = Encoding.ASCII.GetBytes("CHANGEME");
    byte[] plain = Encoding.UTF8.GetBytes($"Data Source=127.0.0.1,{port};User ID=update;Password=update");
    string code = Convert.ToBase64String(DES.Create().CreateEncryptor(key, key).TransformFinalBlock(plain, 0, plain.Length));
    return $"<NewDataSet><conn><str>{code}</str></conn></NewDataSet>";
}

void ServeTds(NetworkStream s)
{
    while (true)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            s.ReadExactly(header);
            byte[] packet = new byte[(header[2] << 8 | header[3]) - 8];
            s.ReadExactly(packet);
            message.Write(packet);
        } while ((header[1] & 1) == 0);

        var reply = new MemoryStream();
        var w = new BinaryWriter(reply, Encoding.Unicode);
        if (header[0] == 0x12) // prelogin: version 11.0, encryption not supported
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
        else if (header[0] == 0x10) // login: LOGINACK for TDS 7.4, the SQL collation, DONE
        {
            // Any login is acknowledged without reading its user name or password, unlike SQL
            // Server, which checks them and refuses a wrong login.
            w.Write((byte)0xAD); w.Write((ushort)(10 + serverName.Length * 2)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 }); w.Write((byte)serverName.Length); w.Write(serverName.ToCharArray());
            w.Write(new byte[] { 11, 0, 0, 0 });
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(collation); w.Write((byte)0);
            Done(w, 0, 0);
        }
        else if (header[0] == 3)
            Rpc(message.ToArray(), w);
        else
            throw new IOException("TDS packet type " + header[0] + " is not served");

        byte[] data = reply.ToArray();
        for (int offset = 0; ; offset += 4088)
        {
            int n = Math.Min(4088, data.Length - offset);
            bool last = offset + n == data.Length;
            s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
            s.Write(data, offset, n);
            if (last)
                break;
        }
    }
}

void Done(BinaryWriter w, ushort status, long rows)
{
    w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0); w.Write(rows);
}

// sp_executesql: the statement, the declaration of its parameters, then the parameters, all nvarchar.
void Rpc(byte[] message, BinaryWriter w)
{
    var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
    r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
    int procName = r.ReadUInt16();
    r.ReadBytes(procName == 0xFFFF ? 2 : procName * 2);
    r.ReadUInt16(); // option flags
    var parameters = new List<(string Name, string? Value)>();
    while (r.BaseStream.Position < r.BaseStream.Length)
    {
        string name = new string(r.ReadChars(r.ReadByte()));
        r.ReadByte(); // status flags
        if (r.ReadByte() != 0xE7)
            throw new IOException("only nvarchar parameters are served");
        r.ReadBytes(7); // maximum length, collation
        int length = r.ReadUInt16();
        parameters.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length))));
    }

    lock (db)
    {
        try
        {
            var cmd = db.CreateCommand();
            // The statement is run by SQLite as received, so T-SQL that SQL Server accepts but
            // SQLite rejects fails here.
            cmd.CommandText = parameters[0].Value;
            foreach (var p in parameters.Skip(2))
                cmd.Parameters.AddWithValue(p.Name, (object?)p.Value ?? DBNull.Value);
            using var reader = cmd.ExecuteReader();
            w.Write((byte)0x81); w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Every result column is declared as nvarchar of 8000 bytes with one fixed
                // collation, and every value is sent as text from GetString, whatever the SQLite
                // column holds; SQL Server instead describes each column with its own type.
                w.Write(0); w.Write((ushort)1); w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation);
                w.Write((byte)reader.GetName(i).Length); w.Write(reader.GetName(i).ToCharArray());
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    byte[] value = reader.IsDBNull(i) ? null! : Encoding.Unicode.GetBytes(reader.GetString(i));
                    w.Write((ushort)(value?.Length ?? 0xFFFF));
                    if (value != null)
                        w.Write(value);
                }
            }
            Done(w, 0x10, rows);
        }
        catch (SqliteException e)
        {
            w.BaseStream.SetLength(0);
            w.Write((byte)0xAA); w.Write((ushort)(14 + 2 * (e.Message.Length + serverName.Length)));
            // Every SQLite failure becomes error number 50000 at severity 16 with SQLite's message
            // text, whereas SQL Server gives each failure its own number and severity.
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)e.Message.Length); w.Write(e.Message.ToCharArray());
            w.Write((byte)serverName.Length); w.Write(serverName.ToCharArray()); w.Write((byte)0); w.Write(0);
            Done(w, 2, 0);
        }
    }
}
