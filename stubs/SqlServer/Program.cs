// SQL Server stand-in for this project's tests and tries. It is not SQL Server: it listens on
// 127.0.0.1, answers the part of TDS that Mono's SqlClient uses for DBEngine (PRELOGIN without
// encryption, LOGIN7, SQL batches, RPC sp_executesql with input and output parameters,
// transaction-manager requests, attention) and runs every statement on SQLite through
// Mono.Data.Sqlite. Only a little T-SQL is translated: `top n`, an assignment select ending a batch
// (`select @a = <expr>[, @b = <expr>...] [from ...]`, with `@@IDENTITY` as last_insert_rowid()),
// and the sysobjects/syscolumns/syscomments catalogue (views over sqlite_master). Other statements
// pass through as they are.
//
// Usage: mono SqlServerStub.exe PORT DATABASE_FILE
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServerStub.exe PORT DATABASE_FILE");
                return 2;
            }
            // Unlike SQL Server, all data lives in one SQLite file. WAL journaling lets each
            // session's own connection read while another one writes.
            using (var conn = new SqliteConnection("Data Source=" + args[1] + ";Version=3"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA journal_mode = WAL";
                    cmd.ExecuteNonQuery();
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var session = new Session(listener.AcceptTcpClient(), args[1]);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>A parameter of an RPC request.</summary>
    internal sealed class Param
    {
        public string Name;
        public bool Output;
        public byte[] TypeInfo;
        public byte Type;
        public int MaxLen;
        public object Value;
    }

    /// <summary>Builds a token stream.</summary>
    internal sealed class TokenWriter
    {
        private readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(int b) { ms.WriteByte((byte)b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void Done(int token, int status, int curCmd, long count)
        {
            Byte(token);
            UShort(status);
            UShort(curCmd);
            Long(count);
        }
    }

    internal sealed class Session
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06;
        private const byte TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        private const int DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        private const int TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        private const int CmdSelect = 0xC1, CmdOther = 0xC3;
        // Latin1_General, case-insensitive, code page 1252.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex Top = new Regex(@"^\s*select\s+top\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // A batch's last statement when it is an assignment select.
        private static readonly Regex Assign = new Regex(@"(?:^|;)\s*(select\s+@\w+\s*=[^;]*?)\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Target = new Regex(@"(select\s+|,\s*)(@\w+)\s*=\s*", RegexOptions.IgnoreCase);
        private static readonly Regex AtIdentity = new Regex(@"@@IDENTITY", RegexOptions.IgnoreCase);
        private static readonly Encoding Ansi = GetAnsi();

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string dbFile;
        private SqliteConnection conn;
        private int packetSize = 4096;
        private long transactionId;

        public Session(TcpClient client, string dbFile)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.dbFile = dbFile;
        }

        private static Encoding GetAnsi()
        {
            try { return Encoding.GetEncoding(1252); }
            catch { return Encoding.GetEncoding("iso-8859-1"); }
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case PreLogin: Send(PreLoginReply()); break;
                        case Login7: Send(Login(message)); break;
                        case SqlBatch: Send(Batch(message)); break;
                        case Rpc: Send(Call(message)); break;
                        case TransactionManager: Send(Transaction(message)); break;
                        // Only a DONE with the attention flag is sent back. Each request has
                        // already been answered in full by this point, so nothing is cancelled,
                        // unlike SQL Server, which stops the running request.
                        case Attention:
                            var w = new TokenWriter();
                            w.Done(TokenDone, DoneAttn, 0, 0);
                            Send(w.ToArray());
                            break;
                        default: return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ObjectDisposedException))
                    Console.Error.WriteLine(ex);
            }
            finally
            {
                if (conn != null) conn.Dispose();
                client.Close();
            }
        }

        #region Packets

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadFully(header)) return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] payload)
        {
            int chunk = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        #endregion

        #region Login

        private static byte[] PreLoginReply()
        {
            // Options: VERSION, ENCRYPTION (not supported), INSTOPT, MARS; then their data.
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] ids = { 0, 1, 2, 4 };
            var w = new TokenWriter();
            int offset = ids.Length * 5 + 1;
            for (int i = 0; i < ids.Length; i++)
            {
                w.Byte(ids[i]);
                w.Byte(offset >> 8); w.Byte(offset);
                w.Byte(0); w.Byte(data[i].Length);
                offset += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] d in data) w.Bytes(d);
            return w.ToArray();
        }

        private byte[] Login(byte[] m)
        {
            packetSize = BitConverter.ToInt32(m, 8);
            if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
            // Unlike SQL Server, the login is never checked: the user name and password are not
            // read. Any database name is accepted and echoed back, while every session opens the
            // same file.
            string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            if (database.Length == 0) database = "master";

            conn = new SqliteConnection("Data Source=" + dbFile + ";Version=3");
            conn.Open();
            Exec("PRAGMA busy_timeout = 10000");
            // Every entry that is not a table, view or trigger, indexes included, gets xtype 'K'.
            // SQLite has no stored procedures, so a query for xtype 'P' finds nothing, where SQL
            // Server lists them.
            Exec("CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' WHEN 'trigger' THEN 'TR' ELSE 'K' END AS xtype FROM main.sqlite_master WHERE name NOT LIKE 'sqlite_%'");
            Exec("CREATE TEMP VIEW syscolumns AS SELECT m.rowid AS id, p.cid + 1 AS colid, p.name, CASE WHEN p.\"notnull\" OR p.pk THEN 0 ELSE 1 END AS isnullable FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view')");
            Exec("CREATE TEMP VIEW syscomments AS SELECT rowid AS id, sql AS text FROM main.sqlite_master WHERE sql IS NOT NULL");

            var w = new TokenWriter();
            EnvChange(w, 1, database, "master");
            w.Byte(0xE3); w.UShort(1 + 1 + Collation.Length + 1); w.Byte(7);
            w.Byte(Collation.Length); w.Bytes(Collation); w.Byte(0);
            EnvChange(w, 4, packetSize.ToString(), packetSize.ToString());
            const string name = "SqlServerStub";
            // The acknowledgement carries a fixed program name and fixed version bytes, not those
            // of a real server.
            w.Byte(0xAD); w.UShort(1 + 4 + 1 + name.Length * 2 + 4);
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(name);
            w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Done(TokenDone, DoneFinal, 0, 0);
            return w.ToArray();
        }

        private static void EnvChange(TokenWriter w, int type, string newValue, string oldValue)
        {
            w.Byte(0xE3);
            w.UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
            w.Byte(type);
            w.BVarChar(newValue);
            w.BVarChar(oldValue);
        }

        private void Exec(string sql)
        {
            using (SqliteCommand cmd = Command(sql, new List<Param>()))
                cmd.ExecuteNonQuery();
        }

        #endregion

        #region Requests

        private static int SkipHeaders(byte[] m)
        {
            return BitConverter.ToInt32(m, 0);
        }

        private byte[] Batch(byte[] m)
        {
            int pos = SkipHeaders(m);
            string sql = Encoding.Unicode.GetString(m, pos, m.Length - pos);
            var w = new TokenWriter();
            Execute(w, sql, new List<Param>(), false);
            return w.ToArray();
        }

        private byte[] Transaction(byte[] m)
        {
            int pos = SkipHeaders(m);
            int request = BitConverter.ToUInt16(m, pos);
            var w = new TokenWriter();
            byte[] id = BitConverter.GetBytes(transactionId);
            try
            {
                switch (request)
                {
                    // Only begin, commit and rollback are handled here; other requests that SQL
                    // Server accepts, such as save points, return an error. A nested BEGIN fails
                    // in SQLite, where SQL Server allows nesting. The commit or rollback reply
                    // reports the latest id rather than the one in the request.
                    case 5:
                        Exec("BEGIN");
                        id = BitConverter.GetBytes(++transactionId);
                        w.Byte(0xE3); w.UShort(1 + 1 + 8 + 1); w.Byte(8);
                        w.Byte(8); w.Bytes(id); w.Byte(0);
                        break;
                    case 7:
                    case 8:
                        Exec(request == 7 ? "COMMIT" : "ROLLBACK");
                        w.Byte(0xE3); w.UShort(1 + 1 + 1 + 8); w.Byte(request == 7 ? 9 : 10);
                        w.Byte(0); w.Byte(8); w.Bytes(id);
                        break;
                    default:
                        throw new NotSupportedException("Transaction request " + request + " is not supported.");
                }
                w.Done(TokenDone, DoneFinal, 0, 0);
            }
            catch (Exception ex)
            {
                w = new TokenWriter();
                Error(w, ex.Message);
                w.Done(TokenDone, DoneError, 0, 0);
            }
            return w.ToArray();
        }

        private byte[] Call(byte[] m)
        {
            int pos = SkipHeaders(m);
            var w = new TokenWriter();
            int nameLength = BitConverter.ToUInt16(m, pos); pos += 2;
            string proc;
            if (nameLength == 0xFFFF)
            {
                int procId = BitConverter.ToUInt16(m, pos); pos += 2;
                proc = procId == 10 ? "sp_executesql" : "#" + procId;
            }
            else
            {
                proc = Encoding.Unicode.GetString(m, pos, nameLength * 2); pos += nameLength * 2;
            }
            pos += 2; // option flags

            var parameters = new List<Param>();
            try
            {
                while (pos < m.Length && m[pos] != 0x80 && m[pos] != 0xFF)
                    parameters.Add(ReadParam(m, ref pos));
                // Only sp_executesql runs, whether it is named or given as procedure id 10. Any
                // other procedure gets a "Could not find stored procedure" error, where SQL Server
                // would run it.
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Could not find stored procedure '" + proc + "'.");
            }
            catch (Exception ex)
            {
                Error(w, ex.Message);
                w.Done(TokenDoneProc, DoneError, 0, 0);
                return w.ToArray();
            }
            // @stmt, @params, then the statement's own parameters.
            string sql = (string)parameters[0].Value;
            Execute(w, sql, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2)), true);
            return w.ToArray();
        }

        private void Execute(TokenWriter w, string sql, List<Param> parameters, bool rpc)
        {
            int doneToken = rpc ? TokenDoneInProc : TokenDone;
            // An assignment select runs after the rest of the batch as a plain select, returns no
            // rows, and sets each named parameter from the last row it yields.
            var targets = new List<string>();
            string assign = null;
            Match match = Assign.Match(sql);
            if (match.Success)
            {
                assign = Target.Replace(match.Groups[1].Value, t => { targets.Add(t.Groups[2].Value); return t.Groups[1].Value; });
                assign = AtIdentity.Replace(assign, "last_insert_rowid()");
                sql = sql.Substring(0, match.Index);
            }
            // Only a leading "top n" is rewritten to "limit n". Forms such as "top (5)", or a top
            // in a later statement of the batch, reach SQLite unchanged and fail there.
            match = Top.Match(sql);
            if (match.Success)
                sql = "select " + match.Groups[2].Value + " limit " + match.Groups[1].Value;

            var results = new TokenWriter();
            int affected = -1;
            try
            {
                if (sql.Trim().Length > 0)
                    using (SqliteCommand cmd = Command(sql, parameters))
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResult(results, reader, doneToken);
                        }
                        while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                if (assign != null)
                    using (SqliteCommand cmd = Command(assign, parameters))
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                        while (reader.Read())
                            for (int i = 0; i < targets.Count; i++)
                                foreach (Param p in parameters)
                                    if (string.Equals(p.Name, targets[i], StringComparison.OrdinalIgnoreCase))
                                        p.Value = reader.GetValue(i);
            }
            catch (Exception ex)
            {
                Error(w, ex.Message);
                w.Done(rpc ? TokenDoneProc : TokenDone, DoneError, 0, 0);
                return;
            }

            w.Bytes(results.ToArray());
            if (!rpc)
            {
                if (affected >= 0) w.Done(TokenDone, DoneCount, CmdOther, affected);
                else w.Done(TokenDone, DoneFinal, 0, 0);
                return;
            }
            if (affected >= 0) w.Done(TokenDoneInProc, DoneCount | DoneMore, CmdOther, affected);
            w.Byte(0x79); w.Int(0);
            for (int i = 0; i < parameters.Count; i++)
            {
                Param p = parameters[i];
                if (!p.Output) continue;
                w.Byte(0xAC);
                w.UShort(i + 2);
                w.BVarChar(p.Name);
                w.Byte(0x01);
                w.Int(0);
                w.UShort(0x0001);
                w.Bytes(p.TypeInfo);
                WriteValue(w, p);
            }
            w.Done(TokenDoneProc, DoneFinal, 0, 0);
        }

        private SqliteCommand Command(string sql, List<Param> parameters)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (Param p in parameters)
                cmd.Parameters.Add(new SqliteParameter(p.Name, ToSqlite(p.Value)));
            return cmd;
        }

        private static void Error(TokenWriter w, string message)
        {
            const string server = "SqlServerStub";
            w.Byte(0xAA);
            w.UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            w.Int(50000);
            w.Byte(1);
            w.Byte(16);
            w.UsVarChar(message);
            w.BVarChar(server);
            w.BVarChar(string.Empty);
            w.Int(1);
        }

        private static object ToSqlite(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is bool) return (bool)value ? 1L : 0L;
            if (value is decimal || value is float) return Convert.ToDouble(value);
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (value is Guid) return value.ToString();
            if (value is byte || value is short || value is int) return Convert.ToInt64(value);
            return value;
        }

        #endregion

        #region Results

        private enum Kind { Int8, Int4, Int2, Int1, Bit, Float4, Float8, DateTime, Text, Binary }

        private static Kind KindOf(Type t)
        {
            if (t == typeof(long)) return Kind.Int8;
            if (t == typeof(int)) return Kind.Int4;
            if (t == typeof(short)) return Kind.Int2;
            if (t == typeof(byte)) return Kind.Int1;
            if (t == typeof(bool)) return Kind.Bit;
            if (t == typeof(float)) return Kind.Float4;
            // Decimal values come back as float, so clients read a double where SQL Server would
            // send an exact decimal or money value.
            if (t == typeof(double) || t == typeof(decimal)) return Kind.Float8;
            if (t == typeof(DateTime)) return Kind.DateTime;
            if (t == typeof(byte[])) return Kind.Binary;
            return Kind.Text;
        }

        private static void WriteResult(TokenWriter w, SqliteDataReader reader, int doneToken)
        {
            int count = reader.FieldCount;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            var kinds = new Kind[count];
            for (int i = 0; i < count; i++)
            {
                Type t = reader.GetFieldType(i);
                if (t == typeof(object))
                    foreach (object[] row in rows)
                        if (row[i] != DBNull.Value) { t = row[i].GetType(); break; }
                kinds[i] = KindOf(t);
            }

            w.Byte(0x81); w.UShort(count);
            for (int i = 0; i < count; i++)
            {
                // Every column is reported as nullable with user type 0, whatever the table
                // definition says.
                w.Int(0); w.UShort(0x0001);
                switch (kinds[i])
                {
                    case Kind.Int8: w.Byte(0x26); w.Byte(8); break;
                    case Kind.Int4: w.Byte(0x26); w.Byte(4); break;
                    case Kind.Int2: w.Byte(0x26); w.Byte(2); break;
                    case Kind.Int1: w.Byte(0x26); w.Byte(1); break;
                    case Kind.Bit: w.Byte(0x68); w.Byte(1); break;
                    case Kind.Float4: w.Byte(0x6D); w.Byte(4); break;
                    case Kind.Float8: w.Byte(0x6D); w.Byte(8); break;
                    case Kind.DateTime: w.Byte(0x6F); w.Byte(8); break;
                    case Kind.Binary: w.Byte(0xA5); w.UShort(0xFFFF); break;
                    default: w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(Collation); break;
                }
                w.BVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < count; i++)
                    WriteColumn(w, kinds[i], row[i]);
            }
            w.Done(doneToken, DoneCount | DoneMore, CmdSelect, rows.Count);
        }

        private static void WriteColumn(TokenWriter w, Kind kind, object v)
        {
            bool isNull = v == null || v == DBNull.Value;
            switch (kind)
            {
                case Kind.Int8: case Kind.Int4: case Kind.Int2: case Kind.Int1:
                    int size = kind == Kind.Int8 ? 8 : kind == Kind.Int4 ? 4 : kind == Kind.Int2 ? 2 : 1;
                    if (isNull) { w.Byte(0); return; }
                    w.Byte(size);
                    byte[] b = BitConverter.GetBytes(Convert.ToInt64(v));
                    w.Bytes(size == 8 ? b : SubArray(b, size));
                    return;
                case Kind.Bit:
                    if (isNull) { w.Byte(0); return; }
                    w.Byte(1); w.Byte(Convert.ToBoolean(v) ? 1 : 0);
                    return;
                case Kind.Float4:
                    if (isNull) { w.Byte(0); return; }
                    w.Byte(4); w.Bytes(BitConverter.GetBytes(Convert.ToSingle(v)));
                    return;
                case Kind.Float8:
                    if (isNull) { w.Byte(0); return; }
                    w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
                    return;
                case Kind.DateTime:
                    if (isNull) { w.Byte(0); return; }
                    DateTime d = Convert.ToDateTime(v);
                    w.Byte(8);
                    w.Int((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Int((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    return;
                default:
                    if (isNull) { w.Long(-1); return; }
                    byte[] data = kind == Kind.Binary && v is byte[] ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v));
                    w.Long(data.Length);
                    if (data.Length > 0) { w.Int(data.Length); w.Bytes(data); }
                    w.Int(0);
                    return;
            }
        }

        private static byte[] SubArray(byte[] b, int length)
        {
            var r = new byte[length];
            Array.Copy(b, r, length);
            return r;
        }

        #endregion

        #region Parameters

        private static Param ReadParam(byte[] m, ref int pos)
        {
            var p = new Param();
            int nameLength = m[pos++];
            p.Name = Encoding.Unicode.GetString(m, pos, nameLength * 2); pos += nameLength * 2;
            p.Output = (m[pos++] & 0x01) != 0;
            int start = pos;
            p.Type = m[pos++];
            switch (p.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                    p.MaxLen = m[pos++];
                    break;
                case 0x6A: case 0x6C:
                    p.MaxLen = m[pos++];
                    pos += 2; // precision, scale
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    p.MaxLen = BitConverter.ToUInt16(m, pos); pos += 2 + 5;
                    break;
                case 0xA5: case 0xAD:
                    p.MaxLen = BitConverter.ToUInt16(m, pos); pos += 2;
                    break;
                case 0x62:
                    p.MaxLen = BitConverter.ToInt32(m, pos); pos += 4;
                    break;
                default:
                    throw new NotSupportedException("Parameter type 0x" + p.Type.ToString("X2") + " is not supported.");
            }
            p.TypeInfo = new byte[pos - start];
            Array.Copy(m, start, p.TypeInfo, 0, p.TypeInfo.Length);
            p.Value = ReadValue(m, ref pos, p.Type, p.MaxLen, p.TypeInfo);
            return p;
        }

        private static object ReadValue(byte[] m, ref int pos, byte type, int maxLen, byte[] typeInfo)
        {
            byte[] data;
            switch (type)
            {
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    if (maxLen == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(m, pos); pos += 8;
                        if (total == ulong.MaxValue) return null;
                        var plp = new MemoryStream();
                        int chunk;
                        while ((chunk = BitConverter.ToInt32(m, pos)) != 0)
                        {
                            plp.Write(m, pos + 4, chunk);
                            pos += 4 + chunk;
                        }
                        pos += 4;
                        data = plp.ToArray();
                    }
                    else
                    {
                        int length = BitConverter.ToUInt16(m, pos); pos += 2;
                        if (length == 0xFFFF) return null;
                        data = Take(m, ref pos, length);
                    }
                    break;
                case 0x62:
                    {
                        int length = BitConverter.ToInt32(m, pos); pos += 4;
                        if (length == 0) return null;
                        byte baseType = m[pos];
                        int props = m[pos + 1];
                        var inner = new byte[2 + props];
                        Array.Copy(m, pos, inner, 0, inner.Length);
                        pos += 2 + props;
                        data = Take(m, ref pos, length - 2 - props);
                        if (baseType == 0x6A || baseType == 0x6C)
                            return Decode(baseType, data, inner[3]);
                        return Decode(baseType, data, 0);
                    }
                default:
                    {
                        int length = m[pos++];
                        if (length == 0) return null;
                        data = Take(m, ref pos, length);
                    }
                    break;
            }
            int scale = (type == 0x6A || type == 0x6C) ? typeInfo[3] : 0;
            return Decode(type, data, scale);
        }

        private static byte[] Take(byte[] m, ref int pos, int length)
        {
            var data = new byte[length];
            Array.Copy(m, pos, data, 0, length);
            pos += length;
            return data;
        }

        private static object Decode(byte type, byte[] d, int scale)
        {
            switch (type)
            {
                case 0x26: case 0x30: case 0x34: case 0x38: case 0x7F:
                    switch (d.Length)
                    {
                        case 1: return d[0];
                        case 2: return BitConverter.ToInt16(d, 0);
                        case 4: return BitConverter.ToInt32(d, 0);
                        default: return BitConverter.ToInt64(d, 0);
                    }
                case 0x68: case 0x32:
                    return d[0] != 0;
                case 0x6D: case 0x3B: case 0x3E:
                    return d.Length == 4 ? (object)BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                case 0x6F: case 0x3D: case 0x3A:
                    if (d.Length == 4)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) / 0.3));
                case 0x6A: case 0x6C:
                    {
                        var mag = new byte[12];
                        Array.Copy(d, 1, mag, 0, Math.Min(12, d.Length - 1));
                        return new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), d[0] == 0, (byte)scale);
                    }
                case 0x6E: case 0x3C:
                    return (decimal)(((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4)) / 10000m;
                case 0x24:
                    return new Guid(d);
                case 0xA7: case 0xAF:
                    return Ansi.GetString(d);
                case 0xE7: case 0xEF:
                    return Encoding.Unicode.GetString(d);
                case 0xA5: case 0xAD:
                    return d;
                default:
                    throw new NotSupportedException("Value type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        /// <summary>Writes an output parameter's value in the type it was declared with.</summary>
        private static void WriteValue(TokenWriter w, Param p)
        {
            object v = p.Value;
            switch (p.Type)
            {
                case 0x26:
                    WriteColumn(w, p.MaxLen == 8 ? Kind.Int8 : p.MaxLen == 4 ? Kind.Int4 : p.MaxLen == 2 ? Kind.Int2 : Kind.Int1, v);
                    return;
                case 0x68: WriteColumn(w, Kind.Bit, v); return;
                case 0x6D: WriteColumn(w, p.MaxLen == 4 ? Kind.Float4 : Kind.Float8, v); return;
                case 0x6F: WriteColumn(w, Kind.DateTime, v); return;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    if (p.MaxLen == 0xFFFF)
                    {
                        WriteColumn(w, p.Type == 0xA5 || p.Type == 0xAD ? Kind.Binary : Kind.Text, v);
                        return;
                    }
                    if (v == null) { w.UShort(0xFFFF); return; }
                    byte[] data = v as byte[] ?? (p.Type == 0xE7 || p.Type == 0xEF ? Encoding.Unicode : Ansi).GetBytes(Convert.ToString(v));
                    w.UShort(data.Length); w.Bytes(data);
                    return;
                case 0x62:
                    // sql_variant output parameters always go back with zero length, so the client
                    // reads null whatever the statement assigned, unlike SQL Server, which returns
                    // the value.
                    w.Int(0);
                    return;
                default:
                    w.Byte(0);
                    return;
            }
        }

        #endregion
    }
}
