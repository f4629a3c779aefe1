// Stand-in for Microsoft SQL Server, for development and tests only; it is not SQL Server.
// A small TDS server: it answers the part of TDS that System.Data.SqlClient (with Dapper) uses for
// this project, and runs each statement on the SQLite file <data folder>/<Initial Catalog>.db.
// Start: dotnet run --project stubs/SqlServer -- <port> <data folder> [Name=script.sql ...]
// A named script is run when its database file is new.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _dataFolder;

        public TdsServer(int port, string dataFolder, IEnumerable<KeyValuePair<string, string>> scripts)
        {
            _dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            foreach (var (name, script) in scripts)
            {
                if (File.Exists(DatabasePath(name))) continue;
                using var connection = OpenDatabase(name);
                using var command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(script);
                command.ExecuteNonQuery();
            }
            // Listens on the loopback address only, so only clients on the same machine can
            // connect, while SQL Server can listen on other interfaces.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var scripts = args.Skip(2).Select(a => a.Split('=', 2)).Select(p => KeyValuePair.Create(p[0], p[1]));
            using var server = new TdsServer(int.Parse(args[0]), args[1], scripts);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}, databases in {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => _listener.Stop();

        private string DatabasePath(string name) => Path.Combine(_dataFolder, name + ".db");

        internal SqliteConnection OpenDatabase(string name)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath(name), DefaultTimeout = 30 }.ToString());
            connection.Open();
            // GETDATE here returns text in the yyyy-MM-dd HH:mm:ss.fff form, not a datetime value
            // as SQL Server's does.
            connection.CreateFunction("GETDATE", () => DateTime.Now.ToString(Session.DateTimeFormat, CultureInfo.InvariantCulture));
            return connection;
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                new Thread(new Session(this, client).Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: reads TDS requests and answers each from its SQLite database.</summary>
    internal sealed class Session
    {
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const int PacketSize = 4096;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, SelectCommand = 0xC1;
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        private readonly TdsServer _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private SqliteConnection _database;
        private SqliteTransaction _transaction;
        private long _transactionId;

        public Session(TdsServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                // Status bits 0x08/0x10 (reset connection) need nothing here: the pooled
                // connection keeps its database, and its transaction was already ended.
                for (var request = ReadRequest(out var type); request != null; request = ReadRequest(out type))
                {
                    // Packet types not listed get no reply at all; SQL Server acknowledges an
                    // attention (cancel) packet, which gets no acknowledgement here.
                    switch (type)
                    {
                        case 0x12: Send(PreLoginReply()); break;
                        case 0x10: Send(Login(request)); break;
                        case 0x01: Send(Execute(Encoding.Unicode.GetString(request, AllHeadersLength(request), request.Length - AllHeadersLength(request)), new List<SqliteParameter>(), false)); break;
                        case 0x03: Send(Rpc(request)); break;
                        case 0x0E: Send(TransactionRequest(request)); break;
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                _transaction?.Dispose();
                _database?.Dispose();
                _client.Dispose();
            }
        }

        private byte[] ReadRequest(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (_stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length) return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private void Send(TokenWriter tokens)
        {
            var payload = tokens.ToArray();
            byte packetId = 1;
            for (var offset = 0; offset == 0 || offset < payload.Length; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                _stream.Write(packet);
            }
        }

        private static int AllHeadersLength(byte[] request) => BitConverter.ToInt32(request, 0);

        private static TokenWriter PreLoginReply()
        {
            // VERSION (15.0.2000.0) and ENCRYPTION = 0x02, not supported: the client then sends
            // everything in the clear.
            var reply = new TokenWriter();
            reply.Bytes(0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF);
            reply.Bytes(0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02);
            return reply;
        }

        private TokenWriter Login(byte[] login)
        {
            var offset = BitConverter.ToUInt16(login, 68);
            var database = Encoding.Unicode.GetString(login, offset, BitConverter.ToUInt16(login, 70) * 2);
            // Only the database name is read from the login record: the user name and password are
            // not checked as SQL Server checks them, and a catalog with no file is created empty,
            // where SQL Server refuses a login to a database that does not exist.
            _database = _server.OpenDatabase(database);

            var reply = new TokenWriter();
            var start = reply.Begin(0xE3);
            reply.Byte(1);
            reply.BVarChar(database);
            reply.BVarChar("master");
            reply.End(start);
            start = reply.Begin(0xE3);
            reply.Byte(7);
            reply.Byte((byte)Collation.Length);
            reply.Bytes(Collation);
            reply.Byte(0);
            reply.End(start);
            start = reply.Begin(0xAD);
            reply.Bytes(0x01, 0x74, 0x00, 0x00, 0x04);
            reply.BVarChar("SQL Server stand-in");
            reply.Bytes(0x0F, 0x00, 0x07, 0xD0);
            reply.End(start);
            reply.Done(Done, 0, 0, 0);
            return reply;
        }

        /// <summary>TransactionScope's requests: BEGIN (5), COMMIT (7), ROLLBACK (8), each answered with its ENVCHANGE.</summary>
        private TokenWriter TransactionRequest(byte[] request)
        {
            var requestType = BitConverter.ToUInt16(request, AllHeadersLength(request));
            // Only begin, commit and rollback are handled; other transaction-manager requests that
            // SQL Server takes, such as saving a transaction, get an error here.
            if (requestType != 5 && requestType != 7 && requestType != 8)
                return Error("Only BEGIN, COMMIT and ROLLBACK transaction requests are supported.", Done);
            var reply = new TokenWriter();
            var start = reply.Begin(0xE3);
            if (requestType == 5)
            {
                _transaction = _database.BeginTransaction();
                reply.Bytes(8, 8);
                reply.Bytes(BitConverter.GetBytes(++_transactionId));
                reply.Byte(0);
            }
            else
            {
                if (requestType == 7) _transaction.Commit();
                else _transaction.Rollback();
                _transaction.Dispose();
                _transaction = null;
                reply.Bytes((byte)(requestType + 2), 0, 8);
                reply.Bytes(BitConverter.GetBytes(_transactionId));
            }
            reply.End(start);
            reply.Done(Done, 0, 0, 0);
            return reply;
        }

        /// <summary>An RPC call of sp_executesql: the statement, its declaration, then the named values.</summary>
        private TokenWriter Rpc(byte[] request)
        {
            try
            {
                var position = AllHeadersLength(request);
                var nameLength = BitConverter.ToUInt16(request, position);
                position += nameLength == 0xFFFF ? 4 : 2 + nameLength * 2;
                position += 2;
                string statement = null;
                var parameters = new List<SqliteParameter>();
                for (var index = 0; position < request.Length; index++)
                {
                    var name = Encoding.Unicode.GetString(request, position + 1, request[position] * 2);
                    position += 2 + request[position] * 2;
                    var value = ReadValue(request, ref position);
                    if (index == 0) statement = (string)value;
                    else if (index > 1) parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                }
                return Execute(statement, parameters, true);
            }
            catch (Exception e) when (e is not IOException)
            {
                return Error(e.Message, DoneProc);
            }
        }

        private static object ReadValue(byte[] data, ref int position)
        {
            var type = data[position++];
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    {
                        position++;
                        var length = data[position++];
                        position += length;
                        var start = position - length;
                        if (length == 0) return null;
                        if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(data, start) : BitConverter.ToDouble(data, start);
                        if (type == 0x6F)
                            return SqlEpoch.AddDays(BitConverter.ToInt32(data, start))
                                .AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, start + 4) * 10 / 3.0)).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                        return length switch { 1 => data[start], 2 => BitConverter.ToInt16(data, start), 4 => BitConverter.ToInt32(data, start), _ => BitConverter.ToInt64(data, start) };
                    }
                case 0x6C: case 0x6A:
                    {
                        var scale = data[position + 2];
                        var length = data[position + 3];
                        position += 4 + length;
                        if (length == 0) return null;
                        var mantissa = new int[3];
                        Buffer.BlockCopy(data, position - length + 1, mantissa, 0, Math.Min(12, length - 1));
                        // Decimal and numeric parameters become double, so their exact value can
                        // change in the last digits, while SQL Server keeps them exact.
                        return (double)new decimal(mantissa[0], mantissa[1], mantissa[2], data[position - length] == 0, scale);
                    }
                case 0x28:
                    {
                        var length = data[position++];
                        position += length;
                        return length == 0 ? null : DateTime.MinValue.AddDays(data[position - 3] | data[position - 2] << 8 | data[position - 1] << 16).ToString("yyyy-MM-dd");
                    }
                case 0x29:
                    {
                        var scale = data[position++];
                        var length = data[position++];
                        long ticks = 0;
                        for (var i = length - 1; i >= 0; i--) ticks = ticks << 8 | data[position + i];
                        position += length;
                        return length == 0 ? null : TimeSpan.FromTicks(ticks * (long)Math.Pow(10, 7 - scale)).ToString(@"hh\:mm\:ss\.fffffff");
                    }
                case 0xE7:
                    {
                        var maxLength = BitConverter.ToUInt16(data, position);
                        position += 7;
                        if (maxLength != 0xFFFF)
                        {
                            var length = BitConverter.ToUInt16(data, position);
                            position += 2;
                            if (length == 0xFFFF) return null;
                            position += length;
                            return Encoding.Unicode.GetString(data, position - length, length);
                        }
                        var total = BitConverter.ToUInt64(data, position);
                        position += 8;
                        if (total == ulong.MaxValue) return null;
                        var text = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(data, position)) != 0; position += chunk) text.Write(data, position += 4, chunk);
                        position += 4;
                        return Encoding.Unicode.GetString(text.ToArray());
                    }
                case 0x63:
                    {
                        var length = BitConverter.ToInt32(data, position + 9);
                        position += 13;
                        if (length == -1) return null;
                        position += length;
                        return Encoding.Unicode.GetString(data, position - length, length);
                    }
                default:
                    // Parameter types not handled above, such as varbinary or uniqueidentifier,
                    // end the call with an error, where SQL Server accepts them.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the SQL Server stand-in.");
            }
        }

        private TokenWriter Execute(string sql, List<SqliteParameter> parameters, bool rpc)
        {
            var reply = new TokenWriter();
            try
            {
                using var command = _database.CreateCommand();
                command.Transaction = _transaction;
                // The statement runs on SQLite after Rewrite, which changes only isnull, dbo.
                // prefixes and DELETE without FROM; other T-SQL that SQLite lacks fails with
                // SQLite's message instead of running as on SQL Server.
                command.CommandText = Rewrite(sql);
                command.Parameters.AddRange(parameters);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var kinds = Enumerable.Range(0, reader.FieldCount).Select(i => KindOf(reader.GetDataTypeName(i))).ToArray();
                    reply.Columns(reader, kinds);
                    long rows = 0;
                    for (; reader.Read(); rows++) reply.Row(reader, kinds);
                    reply.Done(rpc ? DoneInProc : Done, DoneMore | DoneCount, SelectCommand, rows);
                } while (reader.NextResult());

                var affected = reader.RecordsAffected;
                if (!rpc) reply.Done(Done, (ushort)(affected >= 0 ? DoneCount : 0), 0, Math.Max(affected, 0));
                else
                {
                    if (affected >= 0) reply.Done(DoneInProc, DoneMore | DoneCount, 0, affected);
                    reply.Done(DoneProc, 0, 0, 0);
                }
                return reply;
            }
            catch (Exception e) when (e is not IOException)
            {
                return Error(e.Message, rpc ? DoneProc : Done);
            }
        }

        private static TokenWriter Error(string message, byte doneToken)
        {
            var reply = new TokenWriter();
            var start = reply.Begin(0xAA);
            // Every error goes out as number 50000, state 1, class 16 with the SQLite message, so
            // SqlException.Number is always 50000 here, whereas SQL Server sends the real number
            // and severity.
            reply.Int(50000);
            reply.Bytes(1, 16);
            reply.UShort((ushort)message.Length);
            reply.Bytes(Encoding.Unicode.GetBytes(message));
            reply.BVarChar("stand-in");
            reply.BVarChar("");
            reply.Int(1);
            reply.End(start);
            reply.Done(doneToken, DoneError, 0, 0);
            return reply;
        }

        /// <summary>The T-SQL this project sends, in the form SQLite takes; string literals are left as they are.</summary>
        internal static string Rewrite(string sql) =>
            Regex.Replace(sql, @"('(?:[^']|'')*')|[^']+", m => m.Groups[1].Success ? m.Value : Regex.Replace(Regex.Replace(Regex.Replace(m.Value,
                @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase),
                @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase),
                @"\bdelete\s+(?!from\b)", "delete from ", RegexOptions.IgnoreCase));

        internal enum Kind { TinyInt = 1, SmallInt = 2, Int = 4, BigInt = 8, Bit, Float, DateTime, Date, Time, NVarChar }

        /// <summary>A column's type from its declared type, or for an expression from its value's storage class.</summary>
        private static Kind KindOf(string typeName) => typeName.ToLowerInvariant() switch
        {
            "tinyint" => Kind.TinyInt,
            "smallint" => Kind.SmallInt,
            "bigint" => Kind.BigInt,
            "int" or "integer" => Kind.Int,
            "bit" => Kind.Bit,
            "float" or "real" or "decimal" or "numeric" or "money" => Kind.Float,
            "datetime" or "smalldatetime" => Kind.DateTime,
            "date" => Kind.Date,
            "time" => Kind.Time,
            _ => Kind.NVarChar
        };

        private sealed class TokenWriter
        {
            private readonly MemoryStream _stream = new MemoryStream();

            public byte[] ToArray() => _stream.ToArray();
            public void Byte(byte value) => _stream.WriteByte(value);
            public void Bytes(params byte[] values) => _stream.Write(values);
            public void UShort(ushort value) => Bytes(BitConverter.GetBytes(value));
            public void Int(int value) => Bytes(BitConverter.GetBytes(value));

            public void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            /// <summary>Writes a token with a 2-byte length to be filled in by End.</summary>
            public int Begin(byte token)
            {
                Bytes(token, 0, 0);
                return (int)_stream.Position - 3;
            }

            public void End(int start)
            {
                var length = BitConverter.GetBytes((ushort)(_stream.Position - start - 3));
                _stream.GetBuffer()[start + 1] = length[0];
                _stream.GetBuffer()[start + 2] = length[1];
            }

            public void Done(byte token, ushort status, ushort command, long rows)
            {
                Byte(token);
                UShort(status);
                UShort(command);
                Bytes(BitConverter.GetBytes(rows));
            }

            public void Columns(SqliteDataReader reader, Kind[] kinds)
            {
                Byte(0x81);
                UShort((ushort)kinds.Length);
                for (var i = 0; i < kinds.Length; i++)
                {
                    Bytes(0, 0, 0, 0, 0x01, 0x00);
                    switch (kinds[i])
                    {
                        case Kind.Bit: Bytes(0x68, 1); break;
                        // Columns declared decimal, numeric or money are sent as float, so the
                        // client reads a double where SQL Server would send a decimal.
                        case Kind.Float: Bytes(0x6D, 8); break;
                        case Kind.DateTime: Bytes(0x6F, 8); break;
                        case Kind.Date: Byte(0x28); break;
                        case Kind.Time: Bytes(0x29, 7); break;
                        // Every type not listed above, varchar included, is sent as nvarchar,
                        // while SQL Server sends varchar columns as varchar.
                        case Kind.NVarChar: Bytes(0xE7, 0x40, 0x1F); Bytes(Collation); break;
                        default: Bytes(0x26, (byte)kinds[i]); break;
                    }
                    var name = reader.GetName(i);
                    BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
                }
            }

            public void Row(SqliteDataReader reader, Kind[] kinds)
            {
                Byte(0xD1);
                for (var i = 0; i < kinds.Length; i++)
                {
                    var isNull = reader.IsDBNull(i);
                    switch (kinds[i])
                    {
                        case Kind.NVarChar:
                            if (isNull) UShort(0xFFFF);
                            else
                            {
                                var text = Encoding.Unicode.GetBytes(reader.GetString(i));
                                UShort((ushort)text.Length);
                                Bytes(text);
                            }
                            break;
                        case Kind.DateTime when !isNull:
                            var value = reader.GetDateTime(i);
                            Byte(8);
                            Int((value.Date - SqlEpoch).Days);
                            Int((int)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3));
                            break;
                        case Kind.Date when !isNull:
                            var days = BitConverter.GetBytes((reader.GetDateTime(i).Date - DateTime.MinValue).Days);
                            Bytes(3, days[0], days[1], days[2]);
                            break;
                        case Kind.Time when !isNull:
                            Byte(5);
                            Bytes(BitConverter.GetBytes(reader.GetTimeSpan(i).Ticks).Take(5).ToArray());
                            break;
                        case Kind.Float when !isNull:
                            Byte(8);
                            Bytes(BitConverter.GetBytes(reader.GetDouble(i)));
                            break;
                        case Kind.Bit when !isNull:
                            Bytes(1, (byte)(reader.GetInt64(i) != 0 ? 1 : 0));
                            break;
                        default:
                            if (isNull) Byte(0);
                            else
                            {
                                Byte((byte)kinds[i]);
                                Bytes(BitConverter.GetBytes(reader.GetInt64(i)).Take((int)kinds[i]).ToArray());
                            }
                            break;
                    }
                }
            }
        }
    }
}
