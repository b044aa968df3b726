// Stand-in for SQL Server: speaks TDS 7.4 to SqlClient on 127.0.0.1, without TLS, and hands each
// request to the SQLite database that the login named.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.SqlServer;

public sealed class TdsServer : IDisposable
{
    const int PacketSize = 4096;
    readonly TcpListener _listener;
    readonly ConcurrentDictionary<string, Database> _databases = new(StringComparer.OrdinalIgnoreCase);

    public int Port { get; }

    /// <summary>Listens on 127.0.0.1:port (0 takes a free port) until disposed.</summary>
    public TdsServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public void Dispose() => _listener.Stop();

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        Database database = null;
        try
        {
            while (true)
            {
                var (type, data) = ReadMessage(stream);
                var reply = new BinaryWriter(new MemoryStream());
                switch (type)
                {
                    case 0x12:
                        PreLogin(reply);
                        break;
                    case 0x10:
                        var name = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
                        // Unlike SQL Server, the login's user name and password are never checked,
                        // and an unknown database name is not refused: the first login that names
                        // it creates an empty database, and an empty name means master.
                        database = _databases.GetOrAdd(name.Length == 0 ? "master" : name, _ => new Database());
                        Login(reply, name);
                        break;
                    case 0x01:
                        var text = Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0));
                        Answer(reply, database, false, () => database.Execute(text, []));
                        break;
                    case 0x03:
                        Answer(reply, database, true, () => Rpc(database, new BinaryReader(new MemoryStream(data))));
                        break;
                    case 0x06:
                        // An attention gets only a DONE with its attention flag set, because each
                        // request here finishes before the next message is read, so nothing is
                        // left to cancel. SQL Server would stop the running batch.
                        Done(reply, 0xFD, 0x20, 0);
                        break;
                    default:
                        throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported.");
                }
                Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException)
        {
        }
    }

    /// <summary>A message: its packets joined until the one marked end of message.</summary>
    static (byte Type, byte[] Data) ReadMessage(Stream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        }
        while ((header[1] & 0x01) == 0);
        return (header[0], data.ToArray());
    }

    static void Send(Stream stream, byte[] payload)
    {
        byte id = 1;
        for (var offset = 0; offset == 0 || offset < payload.Length; offset += PacketSize - 8)
        {
            var length = Math.Min(PacketSize - 8, payload.Length - offset);
            var last = offset + length >= payload.Length;
            stream.Write([0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0]);
            stream.Write(payload, offset, length);
        }
    }

    /// <summary>VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then the terminator.</summary>
    static void PreLogin(BinaryWriter w)
    {
        // The ENCRYPTION answer is fixed, so unlike SQL Server this server never negotiates TLS,
        // and a client has to turn encryption off.
        byte[][] options = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [0x00]];
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            w.Write([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var option in options)
        {
            w.Write(option);
        }
    }

    static void Login(BinaryWriter w, string database)
    {
        Token(w, 0xAD, t =>
        {
            t.Write([0x01, 0x74, 0x00, 0x00, 0x04]);
            BVarChar(t, "SQL Server stand-in");
            t.Write([16, 0, 0, 0]);
        });
        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Value.Collation.Length); t.Write(Value.Collation); t.Write((byte)0); });
        Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, PacketSize.ToString()); BVarChar(t, PacketSize.ToString()); });
        Done(w, 0xFD, 0, 0);
    }

    /// <summary>sp_executesql (statement, declarations, then the parameters) or a stored procedure by name.</summary>
    static List<Result> Rpc(Database database, BinaryReader r)
    {
        r.BaseStream.Position = r.ReadInt32();
        var length = r.ReadUInt16();
        var procedure = length == 0xFFFF ? r.ReadUInt16() == 10 ? "sp_executesql" : throw new NotSupportedException("Only sp_executesql is supported by id.")
            : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
        r.ReadUInt16();
        var arguments = new List<(string Name, object Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            arguments.Add((name.StartsWith('@') ? name.ToLowerInvariant() : "@" + name.ToLowerInvariant(), Value.Read(r, Value.ReadType(r))));
        }
        if (procedure != "sp_executesql")
        {
            return database.Call(procedure, arguments.ToDictionary());
        }
        return database.Execute((string)arguments[0].Value, arguments.Skip(2).ToDictionary());
    }

    /// <summary>Each result's columns, rows and DONE, or the error that stopped the request.</summary>
    static void Answer(BinaryWriter w, Database database, bool rpc, Func<List<Result>> run)
    {
        List<Result> results;
        Exception error = null;
        try
        {
            // One lock per database runs its requests one at a time, where SQL Server would run
            // sessions concurrently.
            lock (database)
            {
                results = run();
            }
        }
        catch (Exception e)
        {
            results = [];
            error = e;
        }
        foreach (var result in results)
        {
            if (result.Names != null)
            {
                w.Write((byte)0x81);
                w.Write((ushort)result.Names.Length);
                for (var i = 0; i < result.Names.Length; i++)
                {
                    w.Write(0);
                    w.Write((ushort)0x0001);
                    Value.WriteType(w, result.Types[i]);
                    BVarChar(w, result.Names[i]);
                }
                foreach (var row in result.Rows)
                {
                    w.Write((byte)0xD1);
                    for (var i = 0; i < row.Length; i++)
                    {
                        Value.Write(w, result.Types[i], row[i]);
                    }
                }
            }
            Done(w, rpc ? 0xFF : 0xFD, result.Count >= 0 ? 0x11 : 0x01, Math.Max(result.Count, 0));
        }
        if (error != null)
        {
            Token(w, 0xAA, t =>
            {
                t.Write(50000);
                t.Write((byte)1);
                t.Write((byte)16);
                var message = error.Message;
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, "stand-in");
                BVarChar(t, "");
                t.Write(1);
            });
        }
        Done(w, rpc ? 0xFE : 0xFD, error == null ? 0 : 0x02, 0);
    }

    static void Done(BinaryWriter w, int token, int status, long count)
    {
        w.Write((byte)token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var buffer = new BinaryWriter(new MemoryStream());
        body(buffer);
        var bytes = ((MemoryStream)buffer.BaseStream).ToArray();
        w.Write(token);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
