// Stand-in for Microsoft SQL Server, used by esmDLibM's /importFromSql and /exportToSql tests.
// In-memory databases, a TDS 7.4 subset (no TLS), listening on 127.0.0.1 only.
// This file holds the network side: packets, PRELOGIN, LOGIN7, SQL batches and the reply tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>
    /// A loopback TDS server over an in-memory SQL engine: a thread per connection.
    /// </summary>
    public class TdsServer
    {
        private const int InitialPacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly SqlEngine engine = new SqlEngine();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly int requestedPort;
        private TcpListener listener;

        public TdsServer(int port)
        {
            requestedPort = port;
        }

        /// <summary>The listening port (the bound one once started, so 0 may be given to pick a free port).</summary>
        public int Port
        {
            get { return listener != null ? ((IPEndPoint)listener.LocalEndpoint).Port : requestedPort; }
        }

        /// <summary>Runs a script; it starts in database "master" and `USE name;` switches. Throws on the first error.</summary>
        public void RunScript(string sqlText)
        {
            Session session = new Session { Database = "master" };
            foreach (StatementResult result in engine.ExecuteBatch(session, sqlText))
            {
                if (result.Error != null)
                {
                    throw new InvalidOperationException("SQL error " + result.Error.Number + ": " + result.Error.Message);
                }
            }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Thread acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TdsServer accept" };
            acceptThread.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Stop();
            }
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "TdsServer connection" }.Start();
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Serve(TcpClient client)
        {
            Session session = new Session { Database = "master" };
            int packetSize = InitialPacketSize;
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte type;
                    bool reset;
                    byte[] message = ReadMessage(stream, out type, out reset);
                    if (message == null)
                    {
                        break;
                    }
                    if (reset)
                    {
                        // Resetting the connection here restores only the database, whereas SQL
                        // Server's connection reset also clears other session state such as SET
                        // options and temporary tables.
                        session.Database = session.LoginDatabase;
                    }
                    TdsWriter writer = new TdsWriter(stream, packetSize);
                    switch (type)
                    {
                        case 0x12:
                            WritePreloginReply(writer);
                            break;
                        case 0x10:
                            packetSize = HandleLogin(message, session, writer);
                            break;
                        case 0x01:
                            HandleBatch(message, session, writer);
                            break;
                        case 0x06:
                            WriteDone(writer, 0x20, 0, 0);
                            break;
                        default:
                            // Requests other than PRELOGIN, LOGIN7, SQL batch and attention are
                            // refused with error 40000 in this stub, unlike SQL Server, which also
                            // serves RPC requests such as sp_executesql calls.
                            WriteError(writer, new SqlFailure(40000, 16, "Request type " + type + " is not supported by this stand-in."));
                            WriteDone(writer, 0x02, 0, 0);
                            break;
                    }
                    writer.End();
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>Reads packets until the one with the EOM bit; returns the joined payload, or null at end of stream.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type, out bool reset)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            reset = false;
            bool first = true;
            while (true)
            {
                int read = stream.ReadAtLeast(header, 8, false);
                if (read < 8)
                {
                    return null;
                }
                if (first)
                {
                    type = header[0];
                    reset = (header[1] & 0x08) != 0;
                    first = false;
                }
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                stream.ReadExactly(body, 0, body.Length);
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return payload.ToArray();
                }
            }
        }

        private static void WritePreloginReply(TdsWriter writer)
        {
            // Options: VERSION (6 bytes), ENCRYPTION = 0x02 (not supported), INSTOPT, MARS; then the terminator.
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            byte[][] values = { new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                writer.Byte(tokens[i]);
                writer.Byte((byte)(offset >> 8));
                writer.Byte((byte)offset);
                writer.Byte(0);
                writer.Byte((byte)values[i].Length);
                offset += values[i].Length;
            }
            writer.Byte(0xFF);
            foreach (byte[] value in values)
            {
                writer.Bytes(value);
            }
        }

        private int HandleLogin(byte[] login, Session session, TdsWriter writer)
        {
            // The login name and password in LOGIN7 are never read, so every login succeeds in
            // this stub, unlike SQL Server, which checks credentials and fails a bad login with
            // error 18456.
            int packetSize = BitConverter.ToInt32(login, 8);
            if (packetSize < 512 || packetSize > 32767)
            {
                packetSize = InitialPacketSize;
            }
            int databaseOffset = BitConverter.ToUInt16(login, 68);
            int databaseLength = BitConverter.ToUInt16(login, 70);
            string database = Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
            session.LoginDatabase = database.Length > 0 ? database : "master";
            session.Database = session.LoginDatabase;
            lock (engine)
            {
                engine.GetDatabase(session.Database);
            }

            WriteEnvChange(writer, 1, session.Database, "master");
            writer.Byte(0xE3);
            writer.UShort(1 + 1 + Collation.Length + 1);
            writer.Byte(7);
            writer.Byte((byte)Collation.Length);
            writer.Bytes(Collation);
            writer.Byte(0);
            string program = "Microsoft SQL Server";
            writer.Byte(0xAD);
            writer.UShort(1 + 4 + 1 + program.Length * 2 + 4);
            writer.Byte(1);
            // The LOGINACK always reports TDS 7.4 whatever version the client asked for, unlike
            // SQL Server, which acknowledges a version both sides support.
            writer.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.BVarChar(program);
            writer.Bytes(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            WriteEnvChange(writer, 4, packetSize.ToString(), InitialPacketSize.ToString());
            WriteDone(writer, 0, 0, 0);
            return packetSize;
        }

        private void HandleBatch(byte[] message, Session session, TdsWriter writer)
        {
            int headersLength = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
            List<StatementResult> results = engine.ExecuteBatch(session, sql);
            if (results.Count == 0)
            {
                WriteDone(writer, 0, 0, 0);
            }
            for (int i = 0; i < results.Count; i++)
            {
                StatementResult result = results[i];
                int more = i < results.Count - 1 ? 0x01 : 0;
                if (result.Error != null)
                {
                    WriteError(writer, result.Error);
                    WriteDone(writer, 0x02 | more, 0, 0);
                    continue;
                }
                if (result.NewDatabase != null)
                {
                    WriteEnvChange(writer, 1, result.NewDatabase, result.OldDatabase);
                }
                if (result.Columns != null)
                {
                    WriteColumns(writer, result.Columns);
                    foreach (object[] row in result.Rows)
                    {
                        WriteRow(writer, result.Columns, row);
                    }
                }
                WriteDone(writer, (result.RowCount >= 0 ? 0x10 : 0) | more, result.Command, Math.Max(result.RowCount, 0));
            }
        }

        private static void WriteEnvChange(TdsWriter writer, byte type, string newValue, string oldValue)
        {
            writer.Byte(0xE3);
            writer.UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
            writer.Byte(type);
            writer.BVarChar(newValue);
            writer.BVarChar(oldValue);
        }

        private static void WriteDone(TdsWriter writer, int status, int command, long count)
        {
            writer.Byte(0xFD);
            writer.UShort(status);
            writer.UShort(command);
            writer.Long(count);
        }

        private static void WriteError(TdsWriter writer, SqlFailure error)
        {
            string server = "SqlServerStub";
            writer.Byte(0xAA);
            writer.UShort(4 + 1 + 1 + 2 + error.Message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            writer.Int(error.Number);
            writer.Byte(1);
            writer.Byte((byte)error.Class);
            writer.UsVarChar(error.Message);
            writer.BVarChar(server);
            writer.BVarChar(string.Empty);
            writer.Int(1);
        }

        private static void WriteColumns(TdsWriter writer, List<Column> columns)
        {
            writer.Byte(0x81);
            writer.UShort(columns.Count);
            foreach (Column column in columns)
            {
                writer.Int(0);
                writer.UShort(0x0001 | 0x0008);
                switch (column.Type)
                {
                    case SqlType.Float:
                        writer.Byte(0x6D);
                        writer.Byte(8);
                        break;
                    case SqlType.Bit:
                        writer.Byte(0x68);
                        writer.Byte(1);
                        break;
                    case SqlType.DateTime:
                        writer.Byte(0x6F);
                        writer.Byte(8);
                        break;
                    case SqlType.NVarChar:
                        writer.Byte(0xE7);
                        writer.UShort(column.MaxLength * 2);
                        writer.Bytes(Collation);
                        break;
                    default:
                        writer.Byte(0x26);
                        writer.Byte((byte)IntegerSize(column.Type));
                        break;
                }
                writer.BVarChar(column.Name);
            }
        }

        private static int IntegerSize(SqlType type)
        {
            return type == SqlType.BigInt ? 8 : type == SqlType.Int ? 4 : type == SqlType.SmallInt ? 2 : 1;
        }

        private static void WriteRow(TdsWriter writer, List<Column> columns, object[] row)
        {
            writer.Byte(0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                object value = row[i];
                SqlType type = columns[i].Type;
                if (value == null)
                {
                    if (type == SqlType.NVarChar)
                    {
                        writer.UShort(0xFFFF);
                    }
                    else
                    {
                        writer.Byte(0);
                    }
                    continue;
                }
                switch (type)
                {
                    case SqlType.NVarChar:
                        string text = (string)value;
                        writer.UShort(text.Length * 2);
                        writer.Chars(text);
                        break;
                    case SqlType.Float:
                        writer.Byte(8);
                        writer.Long(BitConverter.DoubleToInt64Bits((double)value));
                        break;
                    case SqlType.Bit:
                        writer.Byte(1);
                        writer.Byte((bool)value ? (byte)1 : (byte)0);
                        break;
                    case SqlType.DateTime:
                        DateTime date = (DateTime)value;
                        int days = (int)(date.Date - new DateTime(1900, 1, 1)).TotalDays;
                        long ticks = (long)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                        if (ticks >= 300L * 86400)
                        {
                            days++;
                            ticks = 0;
                        }
                        writer.Byte(8);
                        writer.Int(days);
                        writer.Int((int)ticks);
                        break;
                    default:
                        int size = IntegerSize(type);
                        long number = Convert.ToInt64(value);
                        writer.Byte((byte)size);
                        for (int b = 0; b < size; b++)
                        {
                            writer.Byte((byte)(number >> (8 * b)));
                        }
                        break;
                }
            }
        }
    }

    internal sealed class Session
    {
        public string Database;
        public string LoginDatabase = "master";
    }

    /// <summary>Writes one reply message as tabular-result packets (type 0x04) of at most the packet size.</summary>
    internal sealed class TdsWriter
    {
        private readonly Stream stream;
        private readonly byte[] buffer;
        private int position = 8;
        private byte packetId = 1;

        public TdsWriter(Stream stream, int packetSize)
        {
            this.stream = stream;
            buffer = new byte[packetSize];
        }

        public void Byte(byte value)
        {
            if (position == buffer.Length)
            {
                Flush(false);
            }
            buffer[position++] = value;
        }

        public void Bytes(byte[] values)
        {
            foreach (byte value in values)
            {
                Byte(value);
            }
        }

        public void UShort(int value)
        {
            Byte((byte)value);
            Byte((byte)(value >> 8));
        }

        public void Int(int value)
        {
            UShort(value);
            UShort(value >> 16);
        }

        public void Long(long value)
        {
            Int((int)value);
            Int((int)(value >> 32));
        }

        public void Chars(string text)
        {
            foreach (char c in text)
            {
                UShort(c);
            }
        }

        public void BVarChar(string text)
        {
            Byte((byte)text.Length);
            Chars(text);
        }

        public void UsVarChar(string text)
        {
            UShort(text.Length);
            Chars(text);
        }

        public void End()
        {
            Flush(true);
            stream.Flush();
        }

        private void Flush(bool last)
        {
            buffer[0] = 0x04;
            buffer[1] = last ? (byte)0x01 : (byte)0x00;
            buffer[2] = (byte)(position >> 8);
            buffer[3] = (byte)position;
            // The SPID field is always zero in this stub, unlike SQL Server, which puts the
            // session's process ID there.
            buffer[4] = 0;
            buffer[5] = 0;
            buffer[6] = packetId++;
            buffer[7] = 0;
            stream.Write(buffer, 0, position);
            position = 8;
        }
    }
}
