/*
 * Exercises library helpers that need no database server: CustomCode's stored rule and template
 * filling, HttpCommon's POST overloads against a local Responder, and SqlData's conversion of
 * DataRow and DataTable values into dictionaries and models. The CustomCode test deletes the rule
 * file under the base directory first, so its order matters: an unset instance must fail before
 * SetConfigInfo writes the file that a second instance then reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace QuadeLia.Tests
{
    /// <summary>
    /// Sharing this collection name with SqlDataTests keeps xUnit from running the two classes in
    /// parallel, since both write the same CustomCode.db under the base directory.
    /// </summary>
    [Collection("CustomCode config")]
    public class LibraryTests
    {
        /// <summary>
        /// Model for GetModel and GetModelList; its property names match the table's columns Name
        /// and Qty.
        /// </summary>
        public class Item
        {
            public string Name { get; set; }
            public int Qty { get; set; }
        }

        [Fact]
        public void CustomCode_SavesConfigAndFillsTemplates()
        {
            string cfg = AppDomain.CurrentDomain.BaseDirectory + "BaseConfig\\CustomCode.db";
            if (File.Exists(cfg)) File.Delete(cfg);
            // With the file deleted this instance has no rule: GetCustomCode gives an empty
            // string, while reading or applying the configuration throws ApplicationException.
            var unset = new CustomCode(null);
            Assert.Equal("", unset.GetCustomCode(new Dictionary<string, object>()));
            Assert.Throws<ApplicationException>(() => unset.GetConfigInfo());
            Assert.Throws<ApplicationException>(() => unset.SetCustomCode(1, "orders", "select 1"));

            unset.SetConfigInfo(new Dictionary<string, string> { { "customCodeRule", "PO-${year}-${serial,3}-${missing}${none}" }, { "tagfield", "code" } });
            // A fresh instance sees the rule that SetConfigInfo stored through the other one.
            var code = new CustomCode(null);

            Assert.Equal("code", code.GetConfigInfo()["tagfield"]);
            // The asserted results fit ${name,n} keeping the last n characters: "000123" gives
            // "123", while 7, shorter than 3, stays "7"; a missing key and a DBNull value both
            // give an empty string.
            Assert.Equal("PO-2024-123-", code.GetCustomCode(new Dictionary<string, object> { { "year", 2024 }, { "serial", "000123" }, { "none", DBNull.Value } }));
            Assert.Equal("PO-2024-7-", code.GetCustomCode(new Dictionary<string, object> { { "year", 2024 }, { "serial", 7 } }));
        }

        [Fact]
        public void HttpCommon_PostsFormsAndJsonAndReadsErrors()
        {
            // Every path but /fail answers 200 with a two-line body; /fail answers 500 with
            // "boom".
            using (var server = new Responder((path, form) => path == "/fail" ? (500, "boom") : (200, "ok\nfine")))
            {
                // The responder answers HTTP/1.0 and closes; a response left open makes the third POST time out.
                Assert.Equal("ok\nfine", HttpCommon.POST(server.Url, new Dictionary<string, object> { { "a", null }, { "b", "x y" } }, "application/x-www-form-urlencoded"));
                // The form body sends a null value as an empty field and a space as a plus sign.
                Assert.Equal("a=&b=x+y", server.Requests[0].Body);
                // With no content type given, a dictionary goes out as JSON.
                HttpCommon.POST(server.Url, new Dictionary<string, object> { { "a", 1 } });
                Assert.Equal("{\"a\":1}", server.Requests[1].Body);
                // The string overload's result has each line of the reply ended with CRLF.
                Assert.Equal("ok\r\nfine\r\n", HttpCommon.POST(server.Url, "[1,2]"));
                Assert.Equal("[1,2]", server.Requests[2].Body);

                // On an error status the dictionary overload returns the reply body, the string
                // overload with false returns text naming the status, and the string overload by
                // default throws WebException.
                Assert.Equal("boom", HttpCommon.POST(server.Url + "fail", new Dictionary<string, object>(), "application/json"));
                Assert.Contains("500", HttpCommon.POST(server.Url + "fail", "{}", "application/json", false));
                Assert.Throws<WebException>(() => HttpCommon.POST(server.Url + "fail", "{}"));
            }
            // GetSoapResult joins the text inside Body, "1" and "2", and returns input that does
            // not parse as XML unchanged.
            Assert.Equal("12", HttpCommon.GetSoapResult("<Envelope><Body><a>1</a><b>2</b></Body></Envelope>"));
            Assert.Equal("not xml", HttpCommon.GetSoapResult("not xml"));
        }

        [Fact]
        public void DataKeyValue_ThrowsOnMissingKeyAndGivesDefaultForDbNull()
        {
            // Lookups ignore key case, DBNull reads as null, and an unknown key throws rather than
            // giving a default.
            DataKeyValue<string, object> values = SqlData.kvToDkv(new Dictionary<string, object> { { "Name", DBNull.Value }, { "Qty", 3 } });

            Assert.Null(values["name"]);
            Assert.Equal(3, values["QTY"]);
            Assert.Throws<MissingFieldException>(() => values["missing"]);
            Assert.Empty(SqlData.kvToDkv(null));
        }

        [Fact]
        public void SqlData_ConvertsRowsAndTablesWithoutServer()
        {
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Qty", typeof(int));
            table.Rows.Add("pen", 3);
            table.Rows.Add(DBNull.Value, 5);
            var data = new SqlData();

            // Row 1 holds a DBNull name; RowToDic turns it into null, and its keys ignore case.
            Dictionary<string, object> row = SqlData.RowToDic(table.Rows[1]);
            Assert.Null(row["NAME"]);
            Assert.Equal(5, row["qty"]);
            Assert.Equal(2, SqlData.TableToDicList(table).Count);
            Assert.Single(SqlData.TableToDicList(new[] { table.Rows[0] }));
            Assert.Empty(SqlData.TableToDicList(new DataRow[0]));
            Assert.Equal("pen", data.GetModel<Item>(table.Rows[0]).Name);
            Assert.Null(data.GetModel<Item>((DataRow)null));
            List<Item> items = data.GetModelList<List<Item>>(table);
            Assert.Equal(new[] { 3, 5 }, items.Select(x => x.Qty));
            Assert.Null(items[1].Name);
            // Clone copies only the schema, and a table with no rows gives a null list rather than
            // an empty one.
            Assert.Null(data.GetModelList<List<Item>>(table.Clone()));
            // The connection string "Server" has no key=value form, so the failure comes from
            // parsing it, surfaced as a plain Exception with the parser's message.
            Assert.StartsWith("Format of the initialization string", Assert.Throws<Exception>(() => new SqlData("Server").SingleRow("select 1")).Message);
        }
    }
}
