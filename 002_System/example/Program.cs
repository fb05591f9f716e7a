using System;
using System.Collections.Generic;
using System.Data;

namespace Example
{
    /// <summary>
    /// Keeps orders in a SQLite file beside the program and numbers each new one with a
    /// CustomCode template.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string customer = args.Length > 0 ? args[0] : "ACME";
            var db = new SqliteSvr("Data Source=" + AppDomain.CurrentDomain.BaseDirectory + "example.db");
            db.NonQuery("create table if not exists orders(id integer primary key autoincrement, customer varchar, code varchar)");

            // The rule is saved to BaseConfig\CustomCode.db; a new CustomCode reads it back.
            new CustomCode(null).SetConfigInfo(new Dictionary<string, string> { { "customCodeRule", "ORD-${year}-${serial,4}" } });
            var numbering = new CustomCode(null);
            long serial = (long)db.GetSingle("select count(*) from orders") + 1;
            string code = numbering.GetCustomCode(new Dictionary<string, object> { { "year", DateTime.Now.Year }, { "serial", "0000" + serial } });

            DataTable orders = db.Table("select * from orders where 1 = 0");
            orders.Columns["id"].AutoIncrement = true;
            DataRow order = orders.NewRow();
            order["customer"] = customer;
            order["code"] = code;
            db.InsertWithResult("orders", order);
            Console.WriteLine("added order " + order["id"] + " as " + code);

            foreach (Dictionary<string, object> row in db.GetMultiRow("select * from orders order by id"))
            {
                Console.WriteLine(row["id"] + "\t" + row["code"] + "\t" + row["customer"]);
            }
        }
    }
}
