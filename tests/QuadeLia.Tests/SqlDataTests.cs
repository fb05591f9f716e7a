/*
 * Runs SqlData and CustomCode against an in-process server started once per test run from
 * SqlServer.Program.Main on a free loopback port with a fresh temporary folder. Each test opens
 * its own database name, so tables made by one test never meet another's. The tests cover scalar,
 * row, table, paged and model queries, commit and rollback through StartTransaction,
 * EndTransaction, NonQueryWithTrans and Dispose, adapter inserts and bulk updates, and code
 * generation from rules read from T_SYS_CutomCode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace QuadeLia.Tests
{
    /// <summary>SqlData and CustomCode's database calls, against the SQL Server stand-in (stubs/sqlserver).</summary>
    [Collection("CustomCode config")]
    public class SqlDataTests
    {
        /// <summary>
        /// Model whose properties match the orders columns name and qty for GetModel.
        /// </summary>
        public class Order
        {
            public string Name { get; set; }
            public int Qty { get; set; }
        }

        // The stand-in runs in this process, on a free port, with an empty folder.
        static readonly Lazy<int> port = new Lazy<int>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string folder = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
            // Main runs the server loop, so it gets its own background thread, which does not keep
            // the test process alive.
            new Thread(() => SqlServer.Program.Main(new[] { free.ToString(), folder })) { IsBackground = true }.Start();
            // Polls up to 50 times 100 ms apart, about five seconds, until the server accepts a
            // connection; if it never does, the port is returned anyway and the first query fails.
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient("127.0.0.1", free).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return free;
        });

        static SqlData Open(string database)
        {
            // The host,port form is how SQL Server connection strings name a port.
            return new SqlData("Server=127.0.0.1," + port.Value + ";Database=" + database + ";User ID=sa;Password=x");
        }

        [Fact]
        public void Queries_ReadValuesRowsTablesAndModels()
        {
            SqlData data = Open("queries");
            // Row 3 is all nulls, used to check how SqlData reads null columns.
            data.NonQuery("create table orders (id integer primary key, name nvarchar(50), qty int, paid bit); insert into orders (name, qty, paid) values ('a', 1, 1), ('b', 2, 0), (null, null, null)");

            Assert.Equal(3, data.GetSingle("select count(*) from dbo.orders"));
            Dictionary<string, object> nulls = data.SingleRow("select name, qty, paid from orders where id = 3");
            // SingleRow replaces null with each column type's default: empty string for nvarchar,
            // 0 for int, false for bit.
            Assert.Equal(new object[] { "", 0, false }, nulls.Values);
            Assert.Null(data.SingleRow("select * from orders where id = 9"));
            // Descending id with qty not null skips row 3 and picks b.
            Assert.Equal("b", Assert.Single(data.GetMultiRow("select top 1 * from orders where qty is not null order by id desc"))["name"]);
            DataSet set = data.DataSet("select * from orders; select max(qty) most from orders");
            Assert.Equal(3, set.Tables[0].Rows.Count);
            Assert.Equal(2, set.Tables[1].Rows[0]["most"]);
            int count;
            // The results fit skipping the first argument's count of rows and taking up to the
            // second's: skipping 1 of 3 leaves b and the null row, and count is 2, the rows
            // returned.
            DataTable page = data.Table("select * from orders order by id", 1, 5, out count);
            Assert.Equal(2, count);
            Assert.Equal("b", page.Rows[0]["name"]);
            Order order = data.GetModel<Order>("select * from orders where id = 2");
            Assert.Equal(("b", 2), (order.Name, order.Qty));

            // Server errors reach the caller as a plain Exception carrying the server's message.
            Assert.Contains("no such table: missing", Assert.Throws<Exception>(() => data.GetSingle("select * from missing")).Message);
        }

        [Fact]
        public void Transactions_CommitAndRollBack()
        {
            SqlData data = Open("transactions");
            data.NonQuery("create table log (id integer primary key, text nvarchar(50))");
            data.StartTransaction();
            data.NonQuery("insert into log (text) values ('kept')");
            // EndTransaction commits, so a second connection below sees the row.
            data.EndTransaction();
            Assert.Equal("kept", data.Table("select text from log").Rows[0][0]);

            SqlData other = Open("transactions");
            Assert.Equal("kept", other.GetSingle("select text from log"));
            // The second statement fails, so NonQueryWithTrans rolls back the first insert and
            // throws ApplicationException.
            Assert.Throws<ApplicationException>(() => other.NonQueryWithTrans("insert into log (text) values ('lost'); insert into missing values (1)"));
            Assert.Throws<Exception>(() =>
            {
                // Disposing with the transaction still open rolls back 'half' after the failing
                // statement throws.
                using (SqlData half = Open("transactions"))
                {
                    half.StartTransaction();
                    half.NonQuery("insert into log (text) values ('half')");
                    half.NonQuery("insert into missing values (1)");
                }
            });
            // One row left shows that both 'lost' and 'half' were rolled back.
            Assert.Equal(1, other.GetSingle("select count(*) from log"));
        }

        [Fact]
        public void AdapterRows_InsertWithIdentityBulkInsertAndBulkUpdate()
        {
            SqlData data = Open("rows");
            data.NonQuery("create table items (id integer primary key, name nvarchar(50), qty int, made datetime)");
            // A top 0 query gives an empty table carrying the schema, used to build rows for the
            // adapter calls.
            DataTable table = data.Table("select top 0 * from items");
            DataRow first = table.NewRow();
            first["name"] = "first";
            first["qty"] = 1;
            table.Rows.Add(first);
            // InsertWithResult returns the new identity as an int.
            int id = data.InsertWithResult("items", first);
            Assert.Equal(id, data.GetSingle("select id from items where name = 'first'"));

            // The 10 ms part checks that milliseconds survive the bulk copy.
            var made = new DateTime(2026, 12, 14, 9, 30, 0, 10);
            table = data.Table("select top 0 * from items");
            foreach (string name in new[] { "a", "b", "c" })
                table.Rows.Add(null, name, null, made);
            data.BulkInsert("items", table.Select());
            DataTable stored = data.Table("select * from items where name in ('a', 'b') order by id");
            Assert.Equal(made, stored.Rows[0]["made"]);

            stored.Rows[0]["qty"] = 7;
            stored.Rows[1].Delete();
            // Only changed and deleted rows are passed: a gets qty 7, b is deleted, c is left as
            // inserted.
            data.BulkUpdate("items", stored.Select(null, null, DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted));
            // c's null qty formats as nothing after the slash.
            Assert.Equal(new[] { "first/1", "a/7", "c/" }, data.GetMultiRow("select * from items order by id").Select(x => x["name"] + "/" + x["qty"]));

            // A transaction rolled back by hand leaves no connection for the bulk copy.
            data.StartTransaction();
            data.trans.Rollback();
            Assert.Throws<ArgumentNullException>(() => data.BulkInsert("items", table.Select()));
        }

        [Fact]
        public void CustomCode_GeneratesAndSetsCodesFromRules()
        {
            SqlData data = Open("codes");
            // The script beside the test binary creates the rule table.
            data.NonQuery(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "T_SYS_CutomCode.sql"));
            data.NonQuery("create table orders (id integer primary key, year int, code nvarchar(50)); insert into orders (year) values (2026), (2027)");
            // Each rule's query has {0} replaced by the id given to GenCode.
            data.NonQuery("insert into T_SYS_CutomCode (ruleId, defGen, defGenCode, genCode, tagfield, ruleCode) values "
                + "('year', 1, 'select year from orders where id = {0}', 'unused', 'code', null), "
                + "('order', 0, null, 'select year, ''0000'' || id serial from orders where id = {0}', 'code', 'ORD-${year}-${serial,4}'), "
                + "('short', 0, null, 'select year, id from orders where id = {0}', 'code', 'S-${year}-${id,4}')");

            // With defGen set, the result is the defGenCode query's value as returned, 2027 for id
            // 2, not a formatted string.
            Assert.Equal(2027, CustomCode.GenCode("year", 2, data));
            // '0000' || 1 gives "00001", and ${serial,4} keeps its last four characters, "0001".
            Assert.Equal("ORD-2026-0001", CustomCode.GenCode("order", 1, data));
            // Id 2 is shorter than four characters and is not padded.
            Assert.Equal("S-2027-2", CustomCode.GenCode("short", 2, data));
            // A rule whose query finds no row and an unknown rule id each throw
            // ApplicationException with their own message.
            Assert.Equal("指定的编码生成规则未查询到目标数据行！", Assert.Throws<ApplicationException>(() => CustomCode.GenCode("order", 9, data)).Message);
            Assert.Equal("指定的编码生成规则不存在或已删除！", Assert.Throws<ApplicationException>(() => CustomCode.GenCode("none", 1, data)).Message);

            // SetConfigInfo writes the config file that the new CustomCode below reads, the file
            // LibraryTests also rewrites.
            new CustomCode(null).SetConfigInfo(new Dictionary<string, string> { { "customCodeRule", "PO-${year}-${id}" }, { "tagfield", "code" } });
            // SetCustomCode fills the rule from the query's row and writes the result into the
            // tagfield column, code, of the given id's row in the given table.
            new CustomCode(data).SetCustomCode(2, "orders", "select year, id from orders where id = 2");
            Assert.Equal("PO-2027-2", data.GetSingle("select code from orders where id = 2"));
        }
    }
}
