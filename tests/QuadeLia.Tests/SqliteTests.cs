/*
 * Tests two SQLite wrappers: the unqualified SqliteSvr, whose parameterless constructor opens one
 * database shared by these tests, and System.SqliteSvr, which NewDb opens on a new temporary file
 * for each test. The tests check readers, paged tables, the types values come back with, commits
 * and rollbacks including rollback on Dispose, and adapter writes of modified, deleted and added
 * rows. Because the shared database keeps its tables, the client tests create tables only if
 * missing and clear them first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace QuadeLia.Tests
{
    public class SqliteTests
    {
        [Fact]
        public void ClientSqliteSvr_ReaderAndPagedTableInTransaction()
        {
            var db = new SqliteSvr();
            db.NonQuery("create table if not exists t_client_test(id integer primary key, name text)");
            // Clearing first keeps the expected rows to a, b and c whatever earlier runs left.
            db.NonQuery("delete from t_client_test");
            db.NonQuery("insert into t_client_test(name) values('a'), ('b'), ('c')");

            using (var reader = db.GetDataReader("select name from t_client_test order by id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("a", reader.GetString(0));
            }

            // A second instance, so the transaction below does not touch db.
            var inTrans = new SqliteSvr();
            var transaction = inTrans.StartTransaction();
            inTrans.NonQuery("insert into t_client_test(name) values('d')");
            // Inside the open transaction the uncommitted 'd' is visible: skipping 2 of a, b, c, d
            // leaves c and d, and count is the 2 rows returned.
            DataTable page = inTrans.Table("select name from t_client_test order by id", 2, 5, out int count);
            // The overloads taking the transaction object read through it and see all 4 rows.
            Assert.Equal(4, inTrans.Table("select name from t_client_test", transaction).Rows.Count);
            Assert.Equal(4, inTrans.DataSet("select name from t_client_test", transaction).Tables[0].Rows.Count);
            inTrans.EndTransaction();
            Assert.Equal(new object[] { "c", "d" }, page.Rows.Cast<DataRow>().Select(x => x[0]));
            Assert.Equal(2, count);

            // Leaving a using block on an error rolls the open transaction back.
            Assert.Throws<Exception>(() =>
            {
                using (var half = new SqliteSvr())
                {
                    half.StartTransaction();
                    half.NonQuery("insert into t_client_test(name) values('half')");
                    half.NonQuery("insert into missing values(1)");
                }
            });
            // SQLite's count(*) comes back as a long, so the expected value is 0L.
            Assert.Equal(0L, db.GetSingle("select count(*) from t_client_test where name = 'half'"));
        }

        [Fact]
        public void ClientSqliteSvr_InsertWithResultKeepsValueTypes()
        {
            var db = new SqliteSvr();
            db.NonQuery("create table if not exists t_client_typed(id integer primary key, flag integer, note text)");
            var typed = new DataTable();
            // AutoIncrement marks id as the key InsertWithResult fills in; the query below reads
            // row["id"] after the insert.
            typed.Columns.Add("id", typeof(long)).AutoIncrement = true;
            typed.Columns.Add("flag", typeof(bool));
            typed.Columns.Add("note", typeof(string));
            DataRow row = typed.NewRow();
            row["flag"] = true;

            db.InsertWithResult("t_client_typed", row);

            // typeof shows the bool was stored as an SQLite integer and the unset note as null.
            Assert.Equal("integer/null", db.GetSingle("select typeof(flag) || '/' || typeof(note) from t_client_typed where id = " + row["id"]));
        }

        static System.SqliteSvr NewDb(out string path)
        {
            // A fresh file per test keeps the three seeded rows independent of other tests.
            path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var db = new System.SqliteSvr("Data Source=" + path);
            db.NonQuery("create table item(id integer primary key autoincrement, name varchar, qty int, price real, note blob)");
            db.NonQuery("insert into item(name, qty, price) values('pen', 3, 1.5), ('ink', 5, 2.5), ('pad', 7, 3.5)");
            return db;
        }

        [Fact]
        public void LibrarySqliteSvr_Queries()
        {
            System.SqliteSvr db = NewDb(out string path);
            // Row 10 has only an id, used to see how nulls read back.
            db.NonQuery("insert into item(id) values(10)");

            // count(*) has no declared type and reads as a long, while qty, declared int, reads as
            // an int below.
            Assert.Equal(4L, db.GetSingle("select count(*) from item"));
            Assert.Equal(3, db.GetSingleWithTrans("select qty from item where name = 'pen'"));
            Dictionary<string, object> pen = db.SingleRow("select * from item where name = 'pen'");
            // Keys ignore case.
            Assert.Equal(1.5, pen["PRICE"]);
            Assert.Null(db.SingleRow("select * from item where name = 'none'"));
            Dictionary<string, object> empty = db.SingleRowWithTrans("select * from item where id = 10");
            // Nulls become the declared type's default, empty string for varchar and 0 for int,
            // but the blob column stays null.
            Assert.Equal("", empty["name"]);
            Assert.Equal(0, empty["qty"]);
            Assert.Null(empty["note"]);
            Assert.Equal(4, db.GetMultiRow("select * from item").Count);
            // Rows are keyed by the name column's value.
            Assert.Equal(5, db.GetMultiRowWithPK("select * from item", "name")["ink"]["qty"]);
            // Skipping 1 and taking up to 2 of pen, ink, pad and row 10 leaves ink and pad.
            DataTable page = db.Table("select name from item order by id", 1, 2, out int count);
            Assert.Equal(new object[] { "ink", "pad" }, page.Rows.Cast<DataRow>().Select(x => x[0]));
            Assert.Equal(2, count);
            // Skipping 3 of 4 rows leaves one.
            Assert.Single(db.Table("select * from item", 3, 5).Rows);
            Assert.Equal(2, db.DataSet("select * from item; select * from item where id = 1").Tables.Count);
            using (var reader = db.GetDataReader("select name from item order by id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("pen", reader.GetString(0));
            }
            // qty > 0 drops row 10, whose qty is null.
            Assert.Equal(3, System.SqliteSvr.TableToDicList(db.Table("select * from item where qty > 0")).Count);
            Assert.Throws<Exception>(() => db.GetSingle("select * from missing"));
        }

        [Fact]
        public void LibrarySqliteSvr_TransactionsCommitOrRollBack()
        {
            System.SqliteSvr db = NewDb(out string path);
            db.StartTransaction();
            db.NonQuery("insert into item(name) values('trans')");
            // The same instance sees its own uncommitted insert.
            Assert.Equal(1L, db.GetSingle("select count(*) from item where name = 'trans'"));
            db.EndTransaction();
            Assert.Equal(4, db.Table("select * from item").Rows.Count);
            // A second connection on the same file sees the committed row.
            var other = new System.SqliteSvr("Data Source=" + path);
            Assert.Equal(1L, other.GetSingle("select count(*) from item where name = 'trans'"));
            Assert.Throws<Exception>(() =>
            {
                using (var half = new System.SqliteSvr("Data Source=" + path))
                {
                    half.StartTransaction();
                    half.NonQuery("insert into item(name) values('half')");
                    half.NonQuery("insert into missing values(1)");
                }
            });
            // The disposed instance's transaction was rolled back.
            Assert.Equal(0L, other.GetSingle("select count(*) from item where name = 'half'"));

            // NonQueryWithTrans rolls the whole batch back and throws ApplicationException when a
            // statement fails; a batch that succeeds is committed.
            Assert.Throws<ApplicationException>(() => other.NonQueryWithTrans("insert into item(name) values('lost'); insert into missing values(1)"));
            Assert.Equal(0L, other.GetSingle("select count(*) from item where name = 'lost'"));
            other.NonQueryWithTrans("update item set qty = 9 where name = 'pen'");
            Assert.Equal(9, other.GetSingle("select qty from item where name = 'pen'"));
        }

        [Fact]
        public void LibrarySqliteSvr_BulkUpdateAndInserts()
        {
            System.SqliteSvr db = NewDb(out string path);
            DataTable table = db.Table("select * from item order by id");
            table.Rows[0]["qty"] = 30;
            table.Rows[1].Delete();
            DataRow added = table.NewRow();
            added["name"] = "cap";
            table.Rows.Add(added);
            // All rows are passed and each is applied by its state: pen modified, ink deleted, cap
            // added, pad unchanged.
            db.BulkUpdate("item", table.Rows.Cast<DataRow>().ToArray());
            Assert.Equal(new object[] { "pen", "pad", "cap" }, db.Table("select name from item order by id").Rows.Cast<DataRow>().Select(x => x[0]));
            Assert.Equal(30, db.GetSingle("select qty from item where name = 'pen'"));

            // where 1 = 0 gives only the schema.
            DataTable schema = db.Table("select * from item where 1 = 0");
            // Marking id as AutoIncrement makes InsertWithResult write the new id back into the
            // row.
            schema.Columns["id"].AutoIncrement = true;
            DataRow one = schema.NewRow();
            one["name"] = "clip";
            // The row is never added to schema.Rows; the insert takes it as it stands.
            db.InsertWithResult("item", one);
            Assert.Equal(db.GetSingle("select id from item where name = 'clip'"), one["id"]);
            // qty was never set and reads back as 0, while note stays null.
            Assert.Equal(0, db.GetSingle("select qty from item where name = 'clip'"));
            Assert.Equal(1L, db.GetSingle("select note is null from item where name = 'clip'"));

            DataRow two = schema.NewRow();
            two["name"] = "tape";
            schema.Rows.Add(two);
            // This overload takes rows and a function that receives the insert SQL, here appending
            // last_insert_rowid() so the new id can be read back; the result asserted is 1 for the
            // one row.
            Assert.Equal(1, db.InsertWithResult("item", new[] { two }, sql => sql + ";select last_insert_rowid() as id"));
            Assert.Equal(db.GetSingle("select id from item where name = 'tape'"), two["id"]);
        }
    }
}
