// Stand-in for Microsoft SQL Server, which can't be had here. It speaks enough of the TDS protocol
// for System.Data.SqlClient: pre-login without encryption, login (any user), SQL batches and RPC
// sp_executesql calls with nvarchar, int, bit, datetime and null parameters. The SQL runs on SQLite;
// rows go back typed from the declared column types, SQLite's errors go back as TDS errors.
// Usage: SqlServer <port on 127.0.0.1> [database file; none: in memory]
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer;

public sealed class TdsServer : IDisposable
{
    private const byte IntN = 0x26, BitN = 0x68, DateTimeN = 0x6F, NVarChar = 0xE7;
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime BaseDate = new(1900, 1, 1);
    private const string ServerName = "SqlServer stand-in";

    private readonly TcpListener _listener;
    private readonly SqliteConnection _database;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Listens on 127.0.0.1 at the port (0: a free one) until disposed.
    /// </summary>
    public TdsServer(int port, string databaseFile = null)
    {
        _database = new SqliteConnection("Data Source=" + (databaseFile ?? ":memory:"));
        _database.Open();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public static void Main(string[] args)
    {
        using var server = new TdsServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_database)
            _database.Dispose();
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    var (type, message) = ReadMessage(stream);
                    var reply = new BinaryWriter(new MemoryStream());
                    if (type == 0x12) // pre-login: version, encryption not supported
                        reply.Write(new byte[] { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x10, 0, 0x07, 0xD0, 0, 0, 2 });
                    else if (type == 0x10)
                        WriteLoginAck(reply);
                    else if (type == 0x01 || type == 0x03)
                        Execute(reply, message, type == 0x03);
                    else
                        WriteDone(reply, 0, 0);
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // the client went away, or the server stopped
            }
        }
    }

    private static (byte Type, byte[] Data) ReadMessage(Stream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            stream.ReadExactly(header);
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
            if ((header[1] & 0x01) != 0) // end of message
                return (header[0], data.ToArray());
        }
    }

    private static void Send(Stream stream, byte[] payload)
    {
        const int size = 4088;
        for (int offset = 0, id = 1; ; offset += size, id++)
        {
            int length = Math.Min(size, payload.Length - offset);
            bool last = offset + length == payload.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
            stream.Write(payload, offset, length);
            if (last)
                return;
        }
    }

    /// <summary>
    /// Every login is acknowledged with the same fixed reply, without checking the user name,
    /// password or database, where SQL Server refuses logins it cannot authenticate.
    /// </summary>
    private static void WriteLoginAck(BinaryWriter w)
    {
        w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); // ENVCHANGE: collation
        w.Write(Collation);
        w.Write((byte)0);

        w.Write((byte)0xAD); // LOGINACK
        w.Write((ushort)(1 + 4 + 1 + ServerName.Length * 2 + 4));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        WriteBVarChar(w, ServerName);
        w.Write(new byte[] { 0x10, 0, 0x07, 0xD0 });
        WriteDone(w, 0, 0);
    }

    /// <summary>
    /// Runs a SQL batch, or an RPC sp_executesql: the SQL text, the declarations, then the values.
    /// </summary>
    private void Execute(BinaryWriter reply, byte[] message, bool isRpc)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
        try
        {
            lock (_database)
            {
                using var command = _database.CreateCommand();
                if (!isRpc)
                    command.CommandText = Encoding.Unicode.GetString(r.ReadBytes(message.Length));
                else
                {
                    // The procedure id is skipped without being looked at, so every RPC runs as
                    // sp_executesql, where SQL Server runs whichever procedure the request names.
                    r.ReadBytes(6); // procedure id, option flags
                    for (int index = 0; r.BaseStream.Position < message.Length; index++)
                    {
                        var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                        r.ReadByte(); // status
                        var value = ReadValue(r);
                        if (index == 0)
                            command.CommandText = (string)value;
                        else if (index > 1)
                            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                    }
                }

                using var reader = command.ExecuteReader();
                if (reader.FieldCount == 0)
                    WriteDone(reply, reader.RecordsAffected < 0 ? 0 : 0x10, Math.Max(reader.RecordsAffected, 0));
                else
                    WriteRows(reply, reader);
            }
        }
        catch (Exception ex) when (ex is SqliteException || ex is NotSupportedException || ex is InvalidOperationException)
        {
            reply.BaseStream.SetLength(0);
            WriteError(reply, ex.Message);
        }
    }

    private static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == IntN || type == BitN || type == DateTimeN)
        {
            r.ReadByte(); // maximum length
            int length = r.ReadByte();
            if (length == 0)
                return null;
            if (type == BitN)
                return r.ReadByte() != 0;
            if (type == DateTimeN)
                return BaseDate.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * TimeSpan.TicksPerSecond / 300);
            return length == 8 ? r.ReadInt64() : length == 4 ? r.ReadInt32() : length == 2 ? r.ReadInt16() : r.ReadByte();
        }
        if (type != NVarChar)
            throw new NotSupportedException("The SQL Server stand-in takes no parameters of TDS type 0x" + type.ToString("X2") + ".");

        int maxLength = r.ReadUInt16();
        r.ReadBytes(5); // collation
        if (maxLength != 0xFFFF)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        if (r.ReadUInt64() == ulong.MaxValue) // nvarchar(max): chunks, or null
            return null;
        var text = new MemoryStream();
        for (int chunk; (chunk = r.ReadInt32()) != 0;)
            text.Write(r.ReadBytes(chunk));
        return Encoding.Unicode.GetString(text.ToArray());
    }

    private static void WriteRows(BinaryWriter w, SqliteDataReader reader)
    {
        var types = new byte[reader.FieldCount];
        w.Write((byte)0x81); // COLMETADATA
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            var declared = reader.GetDataTypeName(i).ToLowerInvariant();
            // Column types come only from words in the declared type name: anything containing
            // "int" is sent as a 4-byte int, and anything without "int", "bit" or "date" is sent
            // as nvarchar. SQL Server instead sends each column's real type.
            types[i] = declared.Contains("int") ? IntN : declared.Contains("bit") ? BitN : declared.Contains("date") ? DateTimeN : NVarChar;
            w.Write(0); // user type
            w.Write((ushort)1); // nullable
            w.Write(types[i]);
            if (types[i] == NVarChar)
            {
                // Every text column is announced with a maximum of 8000 bytes, whatever its
                // declared size, where SQL Server reports each column's own length.
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else
                w.Write((byte)(types[i] == IntN ? 4 : types[i] == BitN ? 1 : 8));
            WriteBVarChar(w, reader.GetName(i));
        }

        long count = 0;
        for (; reader.Read(); count++)
        {
            w.Write((byte)0xD1); // ROW
            for (int i = 0; i < types.Length; i++)
            {
                bool isNull = reader.IsDBNull(i);
                if (types[i] == NVarChar)
                {
                    var bytes = isNull ? null : Encoding.Unicode.GetBytes(reader.GetString(i));
                    w.Write((ushort)(bytes?.Length ?? 0xFFFF));
                    w.Write(bytes ?? Array.Empty<byte>());
                }
                else if (isNull)
                    w.Write((byte)0);
                else if (types[i] == IntN)
                {
                    w.Write((byte)4);
                    w.Write(reader.GetInt32(i));
                }
                else if (types[i] == BitN)
                {
                    w.Write((byte)1);
                    w.Write(reader.GetBoolean(i));
                }
                else
                {
                    var date = reader.GetDateTime(i);
                    w.Write((byte)8);
                    w.Write((date.Date - BaseDate).Days);
                    w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                }
            }
        }
        WriteDone(w, 0x10, count);
    }

    private static void WriteError(BinaryWriter w, string message)
    {
        w.Write((byte)0xAA); // ERROR
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4));
        w.Write(50000); // number
        w.Write((byte)1); // state
        w.Write((byte)16); // class
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        WriteBVarChar(w, ServerName);
        WriteBVarChar(w, ""); // procedure
        w.Write(1); // line
        WriteDone(w, 0x02, 0);
    }

    private static void WriteDone(BinaryWriter w, int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)0); // current command
        w.Write(count);
    }

    private static void WriteBVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
