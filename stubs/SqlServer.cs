// Stand-in for SQL Server: listens on 127.0.0.1, speaks as much TDS as System.Data.SqlClient needs for
// General.Database (login without encryption, SQL batches, sp_executesql, bulk load) and hands the
// SQL to an in-memory SQLite database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    public class SqlServer : IDisposable
    {
        const byte IntN = 0x26, NVarChar = 0xE7, DateTimeN = 0x6F;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");

        public SqlServer()
        {
            db.Open();
            // OBJECT_ID here finds only tables, must get two arguments, ignores its type argument
            // and returns the SQLite rowid. SQL Server's OBJECT_ID finds any object by name,
            // optionally by type.
            db.CreateFunction("OBJECT_ID", (string name, string type) => Query("SELECT rowid FROM sqlite_master WHERE type = 'table' AND name = $p0",
                new Dictionary<string, object> { ["$p0"] = Regex.Replace(name, @"^(\[?dbo\]?\.)?\[?(.*?)\]?$", "$2") }).rows.FirstOrDefault()?[0]);
            listener.Start();
            new Thread(() => { try { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } } catch (SocketException) { } }) { IsBackground = true }.Start();
        }

        // The part of a connection string that OpenConnection completes with the user and password.
        public string ConnectionString => "Data Source=127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port + ";Initial Catalog=standin;";

        public void Dispose()
        {
            listener.Stop();
            db.Dispose();
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                string bulkTable = null;
                try
                {
                    while (true)
                    {
                        var (type, message) = Receive(client.GetStream());
                        byte[] reply;
                        lock (db) reply = Reply(type, message, ref bulkTable);
                        client.GetStream().Write(reply);
                    }
                }
                catch (IOException) { }
            }
        }

        // The answer to one client message, split into packets; a failure goes back as an ERROR token.
        byte[] Reply(byte type, byte[] message, ref string bulkTable)
        {
            var w = new BinaryWriter(new MemoryStream());
            try
            {
                if (type == 0x12) PreLogin(w);
                else if (type == 0x10) Login(w, message);
                else if (type == 0x07) Done(w, 0x10, BulkLoad(bulkTable, message));
                else if (type == 0x06) Done(w, 0x20, 0); // attention: the client cancels the running request
                else
                {
                    int at = BitConverter.ToInt32(message, 0);
                    var parameters = new Dictionary<string, object>();
                    string sql = type == 0x03 ? Rpc(message, at, parameters) : Encoding.Unicode.GetString(message, at, message.Length - at);
                    // Statements run in SQLite's dialect once [dbo]. is removed, so T-SQL that
                    // SQLite lacks fails here even though SQL Server would run it.
                    sql = sql.Replace("[dbo].", "");
                    var bulk = Regex.Match(sql, @"^insert bulk (.+?) \(");
                    if (bulk.Success)
                    {
                        bulkTable = bulk.Groups[1].Value;
                        Done(w, 0, 0);
                    }
                    else if (sql.StartsWith("select @@trancount")) BulkCopyInfo(w, Regex.Match(sql, @"select \* from (.*?) SET FMTONLY OFF").Groups[1].Value);
                    else Execute(w, sql, parameters);
                }
            }
            catch (Exception e)
            {
                w = new BinaryWriter(new MemoryStream());
                // Every failure, including errors raised by SQLite, goes back as error 50000 at
                // severity 16, whereas SQL Server sends the number and severity of the actual
                // error.
                Token(w, 0xAA, b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.Write((ushort)e.Message.Length); b.Write(Encoding.Unicode.GetBytes(e.Message)); Name(b, ""); Name(b, ""); b.Write(1); });
                Done(w, 0x02, 0);
            }
            var reply = ((MemoryStream)w.BaseStream).ToArray();
            var packets = new MemoryStream();
            for (int at = 0, id = 1; at < reply.Length; at += 4088, id++)
            {
                int length = Math.Min(4088, reply.Length - at);
                packets.Write(new byte[] { 0x04, (byte)(at + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
                packets.Write(reply, at, length);
            }
            return packets.ToArray();
        }

        static (byte, byte[]) Receive(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            return (header[0], message.ToArray());
        }

        // Encryption is answered "not supported", so the client logs in without TLS.
        static void PreLogin(BinaryWriter w)
        {
            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
            w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0 });
        }

        static void Login(BinaryWriter w, byte[] login)
        {
            // Any user name and password are accepted, and the requested database becomes current
            // without a check; SQL Server verifies the login and fails it for an unknown database.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 0x04 }); Name(b, "Stubs.SqlServer"); b.Write(new byte[] { 15, 0, 0, 0 }); });
            Token(w, 0xE3, b => { b.Write((byte)1); Name(b, database); Name(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xE3, b => { b.Write((byte)4); Name(b, "4096"); Name(b, "4096"); });
            Done(w, 0, 0);
        }

        // An sp_executesql call: the statement, the parameter declarations, then the values.
        static string Rpc(byte[] message, int at, Dictionary<string, object> parameters)
        {
            var r = new BinaryReader(new MemoryStream(message, at, message.Length - at));
            // Only sp_executesql calls with nvarchar parameters are read, whereas SQL Server runs
            // any procedure with any parameter type.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10) throw new NotSupportedException("only sp_executesql is served");
            r.ReadUInt16();
            var values = new List<(string name, string value)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                if (r.ReadByte() != NVarChar) throw new NotSupportedException("only nvarchar parameters are served");
                r.ReadBytes(7);
                values.Add((name, Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()))));
            }
            foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
            return values[0].value;
        }

        void Execute(BinaryWriter w, string sql, Dictionary<string, object> parameters)
        {
            var (columns, rows, affected) = Query(sql, parameters);
            if (columns.Count == 0) Done(w, 0x10, affected);
            else Result(w, columns, rows, false);
        }

        // Three result sets: the transaction count, the table's columns with no rows, and a row per
        // column whose fourth value is its collation name.
        void BulkCopyInfo(BinaryWriter w, string table)
        {
            var columns = Query("SELECT * FROM " + table + " LIMIT 0", new Dictionary<string, object>()).columns;
            Result(w, new List<(string, byte)> { ("", IntN) }, new List<object[]> { new object[] { 0L } }, true);
            Result(w, columns, new List<object[]>(), true);
            Result(w, new List<(string, byte)> { ("colid", IntN), ("name", NVarChar), ("tds_collation", NVarChar), ("collation_name", NVarChar) },
                columns.Select((c, i) => new object[] { (long)i + 1, c.name, null, c.type == NVarChar ? "Latin1_General_CI_AS" : null }).ToList(), false);
        }

        // A bulk-load message: COLMETADATA, then a ROW token per row, then DONE. Its columns are
        // nvarchar or datetime, as CreateTable makes them.
        long BulkLoad(string table, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadByte();
            var columns = new List<(string name, byte type)>();
            for (int n = r.ReadUInt16(); n > 0; n--)
            {
                r.ReadBytes(6);
                byte type = r.ReadByte();
                r.ReadBytes(type == NVarChar ? 7 : 1);
                columns.Add((Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), type));
            }
            string insert = "INSERT INTO " + table + " (" + string.Join(",", columns.Select(c => "[" + c.name.Replace("]", "]]") + "]")) + ") VALUES ("
                + string.Join(",", columns.Select((c, i) => "$p" + i)) + ")";
            long count = 0;
            for (; r.ReadByte() == 0xD1; count++)
            {
                var values = new Dictionary<string, object>();
                foreach (var (_, type) in columns)
                {
                    string key = "$p" + values.Count;
                    int length = type == NVarChar ? r.ReadUInt16() : r.ReadByte();
                    if (length == 0xFFFF || (type != NVarChar && length == 0)) values[key] = null;
                    else if (type == NVarChar) values[key] = Encoding.Unicode.GetString(r.ReadBytes(length));
                    else values[key] = Epoch.AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0);
                }
                Query(insert, values);
            }
            return count;
        }

        // Runs SQL on SQLite; a column is datetime when declared so, int when it holds only whole
        // numbers and is not declared as text, else nvarchar.
        (List<(string name, byte type)> columns, List<object[]> rows, long affected) Query(string sql, Dictionary<string, object> parameters)
        {
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var pair in parameters) command.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    var declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToLowerInvariant()).ToList();
                    while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                    // Result columns are only ever typed int, nvarchar or datetime, whereas SQL
                    // Server reports each column's declared type.
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i),
                        declared[i].Contains("datetime") ? DateTimeN : !declared[i].Contains("char") && rows.All(row => row[i] == null || row[i] is long) ? IntN : NVarChar)).ToList();
                    return (columns, rows, reader.RecordsAffected);
                }
            }
        }

        static void Result(BinaryWriter w, List<(string name, byte type)> columns, List<object[]> rows, bool more)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (var (name, type) in columns)
            {
                w.Write(0);
                w.Write((ushort)1);
                w.Write(type);
                if (type == NVarChar) { w.Write((ushort)8000); w.Write(Collation); }
                else w.Write((byte)(type == IntN ? 4 : 8));
                Name(w, name);
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    var value = row[i];
                    if (columns[i].type == NVarChar)
                    {
                        var text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ushort)(text?.Length ?? 0xFFFF));
                        if (text != null) w.Write(text);
                    }
                    else if (value == null) w.Write((byte)0);
                    else if (columns[i].type == IntN) { w.Write((byte)4); w.Write(Convert.ToInt32(value)); }
                    else
                    {
                        var time = DateTime.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture) - Epoch;
                        w.Write((byte)8);
                        w.Write(time.Days);
                        w.Write((uint)Math.Round((time - TimeSpan.FromDays(time.Days)).TotalMilliseconds * 0.3));
                    }
                }
            }
            Done(w, (ushort)(0x10 | (more ? 1 : 0)), rows.Count);
        }

        static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var b = new BinaryWriter(new MemoryStream());
            body(b);
            w.Write(token);
            w.Write((ushort)b.BaseStream.Length);
            w.Write(((MemoryStream)b.BaseStream).ToArray());
        }

        static void Name(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }
    }
}
