// Stand-in for SQL Server, which can't run here: a TDS 7.4 server on 127.0.0.1 that speaks as much
// of the protocol as Mono's System.Data.SqlClient needs for SqlData and CustomCode. Each database
// (the connection string's Database=) is a SQLite file in FOLDER, created on first use, and each
// client connection has its own SQLite connection. Statements run as SQLite SQL, apart from the
// T-SQL that the library and SqlClient write: "top n", @@IDENTITY, @@trancount, the SET options,
// a dbo. prefix, SYS.tables and SYS.all_columns, "insert bulk" and sp_tablecollations_100.
// No TLS and no login check. Usage: SqlServer.exe [PORT] [FOLDER] (1433, the exe's folder).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string folder = args.Length > 1 ? Path.GetFullPath(args[1]) : AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(folder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + ", databases in " + folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, folder).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection, with its own SQLite connection and transaction.</summary>
    class Session
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        readonly TcpClient client;
        readonly Stream stream;
        readonly string folder;
        SQLiteConnection db;
        SQLiteTransaction tran;
        int packetSize = 4096;
        bool formatOnly, browse;
        string bulkTable;
        long transactionId;

        public Session(TcpClient client, string folder)
        {
            this.client = client;
            this.folder = folder;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] data;
                while ((data = Receive(out type, out status)) != null)
                {
                    var w = new TdsWriter();
                    // A reset here only rolls back the open transaction and clears the FMTONLY and
                    // NO_BROWSETABLE flags, while SQL Server resets the whole session state.
                    if ((status & 0x08) != 0) // reset connection: a pooled connection is used again
                    {
                        Rollback();
                        formatOnly = browse = false;
                        w.EnvChange(18, new byte[0], new byte[0]);
                    }
                    if (type == 0x12) { Send(PreLogin()); continue; }
                    byte done = TdsWriter.Done;
                    try
                    {
                        switch (type)
                        {
                            case 0x10: Login(data, w); break;
                            case 0x01:
                                var text = new TdsReader(data).SkipHeaders();
                                Batch(text.Chars((data.Length - text.Position) / 2), w);
                                break;
                            case 0x03: done = TdsWriter.DoneProc; Rpc(new TdsReader(data).SkipHeaders(), w); break;
                            case 0x0E: TransactionRequest(new TdsReader(data).SkipHeaders(), w); break;
                            case 0x07: BulkLoad(new TdsReader(data), w); break;
                            case 0x06: w.DoneToken(TdsWriter.Done, 0x20, 0, 0); break; // attention
                            default: throw new NotSupportedException("TDS packet type " + type + " is not supported by this stand-in");
                        }
                    }
                    catch (Exception e)
                    {
                        w.Error(e.Message);
                        w.DoneToken(done, TdsWriter.DoneError, 0, 0);
                    }
                    Send(w.Finish(done));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                Rollback();
                db?.Dispose();
                client.Close();
            }
        }

        byte[] Receive(out byte type, out byte status)
        {
            var data = new MemoryStream();
            type = status = 0;
            byte[] header;
            do
            {
                header = Read(8);
                if (header == null) return null;
                type = header[0];
                status |= header[1];
                byte[] body = Read((header[2] << 8 | header[3]) - 8);
                if (body == null) return null;
                data.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return data.ToArray();
        }

        byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
            return buffer;
        }

        /// <summary>Sends a reply (packet type 4) in packets of the negotiated size.</summary>
        void Send(byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        /// <summary>Version, encryption "not supported", no instance name, no MARS.</summary>
        static byte[] PreLogin()
        {
            byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            var w = new TdsWriter();
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Byte(tokens[i]);
                w.Byte(offset >> 8); w.Byte(offset);
                w.Byte(0); w.Byte(options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options) w.Bytes(option);
            return w.ToArray();
        }

        void Login(byte[] data, TdsWriter w)
        {
            var r = new TdsReader(data);
            r.Position = 8; // after the length and the TDS version
            int requested = r.Int32();
            r.Position = 68;
            int offset = r.UInt16(), length = r.UInt16();
            r.Position = offset;
            string database = length == 0 ? "master" : r.Chars(length);
            db = new SQLiteConnection("Data Source=" + Path.Combine(folder, database + ".db") + ";Default Timeout=30");
            db.Open();
            w.EnvChange(1, database, "master");
            w.Collation();
            w.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Bytes(new byte[] { 0x74, 0, 0, 4 });
                t.BVarChar("SQL Server stand-in");
                t.Bytes(new byte[] { 14, 0, 0, 0 });
            });
            // Any requested packet size is taken as given, while SQL Server keeps it between 512
            // and 32767 bytes.
            w.EnvChange(4, requested.ToString(), packetSize.ToString());
            packetSize = requested;
        }

        void TransactionRequest(TdsReader r, TdsWriter w)
        {
            int request = r.UInt16();
            // Only begin (5), commit (7) and rollback (8) are served, one transaction at a time.
            // SQL Server also nests begins and takes save points, and Translate turns @@trancount
            // into 0 or 1 here.
            byte[] descriptor = BitConverter.GetBytes(tran == null ? ++transactionId : transactionId);
            if (request == 5)
            {
                if (tran != null) throw new InvalidOperationException("a transaction is already open");
                tran = db.BeginTransaction();
                w.EnvChange(8, descriptor, new byte[0]);
                return;
            }
            if (tran == null) throw new InvalidOperationException("no transaction is open");
            if (request == 7) tran.Commit(); else if (request == 8) tran.Rollback();
            else throw new NotSupportedException("transaction request " + request + " is not supported by this stand-in");
            tran.Dispose();
            tran = null;
            w.EnvChange(request == 7 ? 9 : 10, new byte[0], descriptor);
        }

        void Rollback()
        {
            if (tran == null) return;
            try { tran.Rollback(); } catch (SQLiteException) { }
            tran.Dispose();
            tran = null;
        }

        /// <summary>sp_executesql: @stmt, @params, then the statement's parameters.</summary>
        void Rpc(TdsReader r, TdsWriter w)
        {
            int nameLength = r.UInt16();
            string procedure = nameLength == 0xFFFF ? "#" + r.UInt16() : r.Chars(nameLength);
            // Only sp_executesql, by name or as procedure id 10, runs here; SQL Server would run
            // any stored procedure.
            if (procedure != "#10" && !procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("procedure " + procedure + " is not supported by this stand-in");
            r.Skip(2); // option flags
            var values = new List<KeyValuePair<string, object>>();
            while (!r.End)
            {
                string name = r.BVarChar();
                r.Skip(1); // status
                values.Add(new KeyValuePair<string, object>(name, r.Value(r.TypeInfo())));
            }
            // values[1], the @params declaration, is skipped, so parameters reach SQLite with
            // their wire types, not the declared T-SQL types.
            bool ok = Batch((string)values[0].Value, w, values.Skip(2), TdsWriter.DoneInProc);
            w.Byte(0x79); // return status
            w.Int32(ok ? 0 : 1);
            w.DoneToken(TdsWriter.DoneProc, ok ? 0 : TdsWriter.DoneError, 0, 0);
        }

        /// <summary>Runs the statements of a batch in turn until one fails.</summary>
        bool Batch(string sql, TdsWriter w, IEnumerable<KeyValuePair<string, object>> parameters = null, byte done = TdsWriter.Done)
        {
            foreach (string statement in Split(sql))
                if (!Execute(statement.Trim(), parameters, w, done)) return false;
            return true;
        }

        /// <summary>
        /// Splits at semicolons outside quotes; SqlClient also writes the SET options and the
        /// collation call without semicolons between them and the statements around them.
        /// </summary>
        static IEnumerable<string> Split(string sql)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            char quote = '\0';
            foreach (char c in sql)
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == ';') { parts.Add(current.ToString()); current.Clear(); continue; }
                current.Append(c);
            }
            parts.Add(current.ToString());
            return parts.SelectMany(p => Regex.Split(p, @"(?=\bSET\s+(?:FMTONLY|NO_BROWSETABLE)\s)|(?<=\bSET\s+(?:FMTONLY|NO_BROWSETABLE)\s+O(?:N|FF)\b)|(?=\bexec\s+\S*sp_tablecollations_100\b)", Options))
                .Where(s => s.Trim().Length > 0);
        }

        /// <summary>The T-SQL that the library and SqlClient write, in SQLite's words.</summary>
        string Translate(string sql)
        {
            // These are text replacements over the whole statement, so matching text inside string
            // literals changes too, unlike SQL Server. "select top 5 name from t" becomes "select
            // name from t limit 5".
            sql = Regex.Replace(sql, @"^(select\s+(?:distinct\s+)?)top\s*\(?\s*(\d+)\s*\)?(.*)$", "$1$3 limit $2", Options);
            sql = Regex.Replace(sql, @"@@identity\b", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, @"@@trancount\b", tran == null ? "0" : "1", Options);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", Options);
            // object_id is the table's name here, not SQL Server's integer, and only tables, not
            // views, are listed.
            sql = Regex.Replace(sql, @"\bsys\.tables\b", "(select name, name object_id from sqlite_master where type = 'table')", Options);
            return Regex.Replace(sql, @"\bsys\.all_columns\b", "(select t.name object_id, c.name from sqlite_master t join pragma_table_info(t.name) c where t.type = 'table')", Options);
        }

        /// <summary>Runs one statement and writes its result; false when it failed.</summary>
        bool Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, TdsWriter w, byte done)
        {
            Match set = Regex.Match(sql, @"^SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)$", Options);
            if (set.Success)
            {
                bool on = set.Groups[2].Value.ToUpperInvariant() == "ON";
                if (set.Groups[1].Value.ToUpperInvariant() == "FMTONLY") formatOnly = on; else browse = on;
                return true;
            }
            Match bulk = Regex.Match(sql, @"^insert\s+bulk\s+(?:\[?dbo\]?\.)?\[?([^\s\]\(]+)", Options);
            if (bulk.Success)
            {
                // Only the table name is taken. The column list and options such as
                // CHECK_CONSTRAINTS are ignored, and BulkLoad takes the columns from COLMETADATA.
                bulkTable = bulk.Groups[1].Value;
                w.DoneToken(done, TdsWriter.DoneMore, 0, 0);
                return true;
            }
            Match collations = Regex.Match(sql, @"^exec\s+\S*sp_tablecollations_100\s+N'(?:.*\.)?\[?([^\]']+)\]?'$", Options);
            var values = (parameters ?? Enumerable.Empty<KeyValuePair<string, object>>()).ToList();
            if (collations.Success)
                values.Add(new KeyValuePair<string, object>("@table", collations.Groups[1].Value));
            sql = collations.Success
                ? "select cid + 1 colid, name, null tds_collation_100, null collation_name from pragma_table_info(@table)"
                : Translate(sql);
            try
            {
                using (var command = new SQLiteCommand(sql, db, tran))
                {
                    foreach (var p in values)
                        command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using (SQLiteDataReader reader = command.ExecuteReader(formatOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
                    {
                        if (reader.FieldCount == 0)
                            w.DoneToken(done, TdsWriter.DoneMore | (reader.RecordsAffected >= 0 ? TdsWriter.DoneCount : 0), 0, Math.Max(reader.RecordsAffected, 0));
                        else
                            WriteResult(reader, w, done);
                    }
                }
                return true;
            }
            catch (SQLiteException e)
            {
                w.Error(e.Message);
                w.DoneToken(done, TdsWriter.DoneError, 0, 0);
                return false;
            }
        }

        /// <summary>COLMETADATA, in browse mode TABNAME and COLINFO, the rows and DONE.</summary>
        void WriteResult(SQLiteDataReader reader, TdsWriter w, byte done)
        {
            var rows = new List<object[]>();
            while (!formatOnly && reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var tables = new List<string>();
            var keys = new Dictionary<string, List<string>>();
            var columns = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // an expression has no declared type: its values give it
                string declared = reader.GetDataTypeName(i);
                object sample = rows.Select(row => row[i]).FirstOrDefault(x => x != DBNull.Value);
                // SQL Server types an expression before it runs. Here the type comes from the rows
                // read, so none under FMTONLY. Longs 5 and 7 give int, but 5 and 3000000000 give
                // bigint.
                if (declared == "" && sample is long)
                    declared = rows.All(row => !(row[i] is long) || (long)row[i] == (int)(long)row[i]) ? "int" : "bigint";
                else if (declared == "" && sample is double)
                    declared = "float";
                Column c = Column.FromDeclared(reader.GetName(i), declared);
                string table = reader.GetTableName(i);
                if (!string.IsNullOrEmpty(table))
                {
                    if (!tables.Contains(table))
                    {
                        tables.Add(table);
                        keys[table] = Keys(table);
                    }
                    c.Table = tables.IndexOf(table) + 1;
                    c.Key = keys[table].Contains(reader.GetOriginalName(i));
                    // A single-column integer primary key is reported as identity, while SQL
                    // Server reports only IDENTITY columns.
                    c.Identity = c.Key && keys[table].Count == 1 && reader.GetDataTypeName(i).Equals("integer", StringComparison.OrdinalIgnoreCase);
                }
                columns.Add(c);
            }
            w.ColMetadata(columns);
            if (browse)
            {
                w.Token(0xA4, t => tables.ForEach(x => { t.Byte(1); t.UsVarChar(x); }));
                w.Token(0xA5, t => columns.ForEach(c => { t.Byte(columns.IndexOf(c) + 1); t.Byte(c.Table); t.Byte(c.Table == 0 ? 0x04 : c.Key ? 0x08 : 0); }));
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < columns.Count; i++) w.Value(columns[i], row[i]);
            }
            w.DoneToken(done, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC1, rows.Count);
        }

        /// <summary>The primary key columns of a table.</summary>
        List<string> Keys(string table)
        {
            var keys = new List<string>();
            using (var command = new SQLiteCommand("select name from pragma_table_info(@table) where pk > 0", db, tran))
            {
                command.Parameters.AddWithValue("@table", table);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) keys.Add(reader.GetString(0));
            }
            return keys;
        }

        /// <summary>The rows of a bulk load (after "insert bulk"): COLMETADATA, ROW tokens, DONE.</summary>
        void BulkLoad(TdsReader r, TdsWriter w)
        {
            var columns = new List<Column>();
            SQLiteCommand insert = null;
            int count = 0;
            try
            {
                for (byte token = r.Byte(); token != TdsWriter.Done; token = r.Byte())
                {
                    if (token == 0x81)
                    {
                        for (int n = r.UInt16(); n > 0; n--)
                        {
                            r.Skip(6); // user type, flags
                            Column c = r.TypeInfo();
                            c.Name = r.BVarChar();
                            columns.Add(c);
                        }
                        insert = new SQLiteCommand("insert into [" + bulkTable + "] (" + string.Join(", ", columns.Select(c => "[" + c.Name + "]"))
                            + ") values (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", db, tran);
                        continue;
                    }
                    insert.Parameters.Clear();
                    for (int i = 0; i < columns.Count; i++)
                        insert.Parameters.AddWithValue("@p" + i, r.Value(columns[i]) ?? DBNull.Value);
                    count += insert.ExecuteNonQuery();
                }
            }
            finally
            {
                insert?.Dispose();
            }
            w.DoneToken(TdsWriter.Done, TdsWriter.DoneCount, 0, count);
        }
    }
}
