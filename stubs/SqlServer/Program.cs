// Stand-in for SQL Server, which these machines lack: listens on 127.0.0.1 and speaks the part of TDS 7.4
// that Mono's System.Data.SqlClient uses for the updater's calls (login, SQL batches, transactions,
// sp_executesql), executing the SQL on one SQLite file. No T-SQL translation, no TLS, no login check.
// Usage: SqlServer <port> <database file> [schema.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    static string connectionString;

    static void Main(string[] args)
    {
        connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
        using (var db = new SqliteConnection(connectionString))
        {
            db.Open();
            foreach (string schema in args.Skip(2))
                new SqliteCommand(File.ReadAllText(schema), db).ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var db = new SqliteConnection(connectionString))
        {
            db.Open();
            var session = new Session(client.GetStream(), db);
            try { while (session.Handle()) { } }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); } // ends this client's connection only
        }
    }
}

class Session
{
    readonly Stream stream;
    readonly SqliteConnection db;
    readonly BinaryWriter w = new BinaryWriter(new MemoryStream()); // the reply being written
    bool inTransaction;
    long transactionId;

    public Session(Stream stream, SqliteConnection db)
    {
        this.stream = stream;
        this.db = db;
    }

    // Reads one message (possibly several packets) and answers it; false once the client has gone.
    public bool Handle()
    {
        var header = new byte[8];
        var message = new MemoryStream();
        byte type = 0, status;
        bool reset = false;
        do
        {
            if (!ReadExactly(header)) return false;
            if (message.Length == 0) { type = header[0]; reset = (header[1] & 0x08) != 0; }
            status = header[1];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) return false;
            message.Write(body);
        } while ((status & 0x01) == 0);

        // Of the session reset SQL Server performs for this flag, only the rollback of an open
        // transaction happens here.
        if (reset && inTransaction) Rollback();
        var reader = new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode);
        switch (type)
        {
            case 0x12: w.Write((byte)0xFF); break; // PRELOGIN: no options, so no TLS
            case 0x10: Login(); break;
            case 0x01: SkipAllHeaders(reader); Execute(Encoding.Unicode.GetString(reader.ReadBytes((int)message.Length)), null, 0xFD); break;
            case 0x0E: SkipAllHeaders(reader); TransactionRequest(reader.ReadUInt16()); break;
            case 0x03: SkipAllHeaders(reader); Rpc(reader); break;
            // An attention message (type 0x06) also lands here and gets an error, where SQL Server
            // acknowledges it with a DONE carrying the attention bit.
            default: Error("Unsupported request type " + type); Done(0xFD, 0x02, 0); break;
        }
        Send();
        return true;
    }

    bool ReadExactly(byte[] buffer)
    {
        try { stream.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    static void SkipAllHeaders(BinaryReader reader)
    {
        reader.BaseStream.Position = reader.ReadUInt32();
    }

    void Login()
    {
        // SQL Server also sends ENVCHANGE tokens for database, language and packet size; here only
        // the collation, so Initial Catalog is never switched to or confirmed.
        w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 }); // collation
        byte[] name = Encoding.Unicode.GetBytes("SqlServer stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
        WriteBVarchar(name);
        w.Write(new byte[] { 1, 0, 0, 0 });
        Done(0xFD, 0, 0);
    }

    void TransactionRequest(ushort request)
    {
        try
        {
            switch (request)
            {
                case 5:
                    Sql("BEGIN");
                    inTransaction = true;
                    transactionId++;
                    EnvChange(8, BitConverter.GetBytes(transactionId), new byte[0]);
                    break;
                case 7:
                    Sql("COMMIT");
                    inTransaction = false;
                    EnvChange(9, new byte[0], BitConverter.GetBytes(transactionId));
                    break;
                case 8:
                    Rollback();
                    EnvChange(10, new byte[0], BitConverter.GetBytes(transactionId));
                    break;
                default:
                    throw new InvalidOperationException("Unsupported transaction request " + request);
            }
            Done(0xFD, 0, 0);
        }
        catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
        {
            Error(ex.Message);
            Done(0xFD, 0x02, 0);
        }
    }

    void Rollback()
    {
        inTransaction = false;
        try { Sql("ROLLBACK"); }
        catch (SqliteException) { } // SQLite may have ended the transaction itself
    }

    void Sql(string text)
    {
        new SqliteCommand(text, db).ExecuteNonQuery();
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length);
        w.Write(newValue);
        w.Write((byte)oldValue.Length);
        w.Write(oldValue);
    }

    // sp_executesql: the statement, its declaration, then the parameters, bound by name.
    void Rpc(BinaryReader reader)
    {
        if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
        {
            Error("Only sp_executesql is supported");
            Done(0xFE, 0x02, 0);
            return;
        }
        reader.ReadUInt16(); // option flags
        var values = new List<KeyValuePair<string, object>>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            string name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte(); // status
            values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
        }
        // Skipping two values drops the statement and its declaration string, so declared types
        // are ignored and every parameter is bound as text, unlike SQL Server.
        Execute((string)values[0].Value, values.Skip(2), 0xFE);
    }

    static object ReadValue(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        if (type != 0xE7) throw new NotSupportedException("Unsupported parameter type " + type); // NVARCHAR only
        reader.ReadUInt16(); // max length
        reader.ReadBytes(5); // collation
        return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16()));
    }

    // Runs every statement of the text; result sets go back as COLMETADATA and ROWs, errors as ERROR.
    void Execute(string text, IEnumerable<KeyValuePair<string, object>> parameters, byte doneToken)
    {
        var command = new SqliteCommand(text, db);
        foreach (var p in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
            command.Parameters.AddWithValue(p.Key, p.Value);
        try
        {
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0) SendResult(reader);
                } while (reader.NextResult());
                Done(doneToken, 0x10, Math.Max(reader.RecordsAffected, 0));
            }
        }
        catch (SqliteException ex)
        {
            Error(ex.Message);
            Done(doneToken, 0x02, 0);
        }
    }

    void SendResult(SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var integer = new bool[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // A column goes out as an 8-byte integer only when every value is a SQLite integer or
            // null, so an empty result gives all integer columns; the rest become NVARCHAR, not
            // SQL Server's declared types.
            integer[i] = rows.All(r => r[i] is long || r[i] is DBNull);
            w.Write(0u);
            w.Write((ushort)0x0001);
            w.Write(integer[i] ? new byte[] { 0x26, 0x08 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            WriteBVarchar(Encoding.Unicode.GetBytes(reader.GetName(i)));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (integer[i])
                {
                    if (row[i] is long value) { w.Write((byte)8); w.Write(value); }
                    else w.Write((byte)0);
                }
                else if (row[i] is DBNull) w.Write((ushort)0xFFFF);
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
        Done(0xFD, 0x11, rows.Count); // more results follow
    }

    void WriteBVarchar(byte[] text)
    {
        w.Write((byte)(text.Length / 2));
        w.Write(text);
    }

    void Error(string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        byte[] server = Encoding.Unicode.GetBytes("stand-in");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        // Every error carries number 50000, state 1 and severity 16, not the number SQL Server
        // would give.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(text);
        WriteBVarchar(server);
        w.Write((byte)0);
        w.Write(1);
    }

    void Done(byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    // Sends the reply in packets of type 0x04, the last with status 0x01.
    void Send()
    {
        var reply = (MemoryStream)w.BaseStream;
        byte[] data = reply.ToArray();
        reply.SetLength(0);
        const int size = 4096 - 8;
        int offset = 0;
        byte packet = 1;
        do
        {
            int length = Math.Min(size, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }
}
