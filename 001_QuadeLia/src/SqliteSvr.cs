/*
 * Wraps one SQLite database file in the application directory behind string-SQL helpers that
 * return scalars, dictionaries, DataTables and DataSets, and that write DataRow changes back
 * through data adapters. An instance holds one shared connection and at most one transaction.
 * StartTransaction opens both, and while the transaction field is set the public helpers run their
 * commands inside it. EndTransaction commits it and disposes the shared connection, and Dispose
 * rolls back whatever is still pending. Outside a transaction, GetSingle and NonQuery reuse the
 * shared connection, while the other helpers create a connection per call; the WithTrans methods
 * open a private connection and transaction for one statement and call the internal overloads that
 * take a transaction.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Data.SQLite;

/// <summary>
/// 数据操作类
/// </summary>
public class SqliteSvr : IDisposable
{
    /// <summary>
    /// Shared connection, created unopened by the constructor. StartTransaction, GetSingle and
    /// NonQuery open it and leave it open until EndTransaction or Dispose. EndTransaction sets it
    /// to null, and those three methods build a new one when they next need it.
    /// </summary>
    private SQLiteConnection sqlconn;
    /// <summary>
    /// Current transaction on sqlconn. Most public helpers check this field to choose between the
    /// shared connection and one made per call; GetSingle and NonQuery only attach it to their
    /// command.
    /// </summary>
    private SQLiteTransaction trans;

    internal string ConnetString //数据库连接字符串
    {
        get
        {
            // The path is rebuilt on each read from the application base directory, so the
            // database is slite.db beside the program. With Pooling off, each new connection
            // object opens the file afresh rather than reusing a pooled handle.
            return @"Data Source = " + AppDomain.CurrentDomain.BaseDirectory + "slite.db; Version = 3; Cache Size = 2000; New = False; Pooling = False; Max Pool Size = 100; LongNames = 0; Timeout = 1000; NoTXN = 0; SyncPragma = NORMAL; StepAPI = 0;";
        }
    }

    /// <summary>
    /// SQLite的DML操作超时时间(单位: 秒)
    /// </summary>
    public int SQLiteCommandTimeOut
    {
        get
        {
            int iTimeOut;
            // Read from appSettings on each access rather than kept in a field. A missing key or a
            // value that is not an integer, such as "abc", gives 30, while "60" gives 60.
            if (!ConfigurationManager.AppSettings.AllKeys.Contains("SQLiteCommandTimeOut") || !int.TryParse(ConfigurationManager.AppSettings["SQLiteCommandTimeOut"], out iTimeOut))
            {
                return 30;
            }
            return iTimeOut;
        }
    }

    /// <summary>
    /// 构造并初始化先连接
    /// </summary>
    public SqliteSvr()
    {
        // The connection is only created here, not opened; the first method that needs it opens
        // it.
        sqlconn = new SQLiteConnection(ConnetString);
    }

    /// <summary>
    /// 开始事务
    /// </summary>
    /// <returns></returns>
    public SQLiteTransaction StartTransaction()
    {
        // After EndTransaction has disposed and cleared the shared connection, a new one is built
        // here, so one instance can run several transactions in turn.
        if (sqlconn == null)
        {
            sqlconn = new SQLiteConnection(ConnetString);
        }

        if (sqlconn.State != ConnectionState.Open)
        {
            sqlconn.Open();
        }

        // The transaction is kept in the field as well as returned; from here until EndTransaction
        // or Dispose, the helpers on this instance run inside it.
        trans = sqlconn.BeginTransaction();
        return trans;
    }

    /// <summary>
    /// 提交事务
    /// </summary>
    public void EndTransaction()
    {
        // Committing also disposes the shared connection; the next call opens a new one.
        if (trans != null && trans.Connection != null)
        {
            // Commit runs only while the connection is open, but the connection is disposed either
            // way. If no transaction was started, this block is skipped and the shared connection
            // stays as it is.
            if (trans != null && sqlconn.State == ConnectionState.Open)
            {
                trans.Commit();
                trans.Dispose();
            }
            sqlconn.Dispose();
            sqlconn = null;
        }
        // Cleared even when nothing was committed, so later calls run outside any transaction.
        trans = null;
    }

    /// <summary>
    /// 获取一个数据读取指针
    /// </summary>
    /// <param name="sql">查询语句</param>
    /// <returns>数据读取指针</returns>
    public SQLiteDataReader GetDataReader(string sql)
    {
        SQLiteConnection conn = null;
        try
        {
            // Inside a transaction the reader runs on the transaction's connection, which stays
            // open after the call. Outside a transaction the connection is created here and
            // closed when the caller disposes the reader.
            if (trans != null && trans.Connection != null)
            {
                conn = trans.Connection;
            }
            else
            {
                conn = new SQLiteConnection(ConnetString);
                conn.Open();
            }

            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sql;
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }

                SQLiteDataReader sdr = cmd.ExecuteReader(trans == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                return sdr;
            }
        }
        catch (Exception ex)
        {
            // Only a connection created by this call is disposed on failure; the transaction's
            // connection stays open for the rest of the transaction.
            if (trans == null && conn != null)
            {
                conn.Dispose();
            }
            // Rethrown as a plain Exception that carries only the message, so callers cannot catch
            // SQLiteException by type; the other wrapping helpers behave the same way.
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// 将查询结果集返回第一行第一列
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public object GetSingle(string sql)
    {
        try
        {
            // Unlike the reading helpers, this uses the shared connection even without a
            // transaction and leaves it open afterwards, until EndTransaction or Dispose closes
            // it.
            if (sqlconn == null)
            {
                sqlconn = new SQLiteConnection(ConnetString);
            }

            //将连接设置为打开状态. 
            if (sqlconn.State != ConnectionState.Open)
            {
                sqlconn.Open();
            }

            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.CommandTimeout = SQLiteCommandTimeOut;
                cmd.Connection = sqlconn;
                cmd.CommandText = sql;
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }

                // ExecuteScalar gives the first column of the first row: null when the query
                // returns no rows, and DBNull.Value when that cell is NULL.
                return cmd.ExecuteScalar();
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Runs one scalar query in its own connection and transaction, apart from the shared
    /// connection and the trans field, which the local trans hides. It commits on success and rolls
    /// back and rethrows on failure; the using blocks dispose both either way.
    /// </summary>
    public object GetSingleWithTrans(string sql)
    {
        try
        {
            using (SQLiteConnection sqlCon = new SQLiteConnection(ConnetString))
            {
                sqlCon.Open();
                using (SQLiteTransaction trans = sqlCon.BeginTransaction())
                {
                    try
                    {
                        object obj = GetSingle(sql, trans);
                        trans.Commit();
                        return obj;
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Returns null without running the query when the transaction is missing or its connection is
    /// not open, so a null result can mean that or a query with no rows.
    /// </summary>
    internal object GetSingle(string sql, SQLiteTransaction trans)
    {
        try
        {
            if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
            {
                return null;
            }

            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.CommandTimeout = SQLiteCommandTimeOut;
                cmd.Connection = trans.Connection;
                cmd.Transaction = trans;
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// 执行一个DML语句 insert、update、delete...
    /// </summary>
    /// <param name="sql">查询语句</param>
    public void NonQuery(string sql)
    {
        try
        {
            // Like GetSingle, this opens the shared connection and leaves it open after the
            // statement.
            if (sqlconn == null)
            {
                sqlconn = new SQLiteConnection(ConnetString);
            }

            //将连接设置为打开状态. 
            if (sqlconn.State != ConnectionState.Open)
            {
                sqlconn.Open();
            }

            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = sqlconn;
                cmd.CommandTimeout = SQLiteCommandTimeOut;
                cmd.CommandText = sql;
                // Assigned even when trans is null; the statement then runs in SQLite's autocommit
                // mode and is written at once.
                cmd.Transaction = trans;

                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Runs one statement in a private connection and transaction. A failure is rolled back and
    /// rethrown as ApplicationException, whereas the other WithTrans methods throw Exception.
    /// </summary>
    public void NonQueryWithTrans(string sql)
    {
        using (SQLiteConnection sqlCon = new SQLiteConnection(ConnetString))
        {
            sqlCon.Open();
            using (SQLiteTransaction trans = sqlCon.BeginTransaction())
            {
                try
                {
                    NonQuery(sql, trans);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw new ApplicationException(ex.Message);
                }
            }
        }
    }

    internal void NonQuery(string sql, SQLiteTransaction trans)
    {
        try
        {
            // With an unusable transaction the statement is skipped without any error, and nothing
            // is written.
            if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
            {
                return;
            }

            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = trans.Connection;
                cmd.CommandTimeout = SQLiteCommandTimeOut;
                cmd.Transaction = trans;
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// 获取单行记录为字典
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public Dictionary<string, object> SingleRow(string sql)
    {
        SQLiteConnection conn = null;
        try
        {
            // Unlike Table, this also falls back to a new connection when the transaction no
            // longer has a connection, not only when there is no transaction at all.
            if (trans == null || trans.Connection == null)
            {
                conn = new SQLiteConnection(ConnetString);
            }
            else
            {
                conn = sqlconn;
            }

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            Dictionary<string, object> dic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sql;
                cmd.CommandTimeout = SQLiteCommandTimeOut;
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }

                using (SQLiteDataReader sdr = cmd.ExecuteReader())
                {
                    // No rows gives null rather than an empty dictionary, so callers must check
                    // for null. Only the first row is read, even when the query returns more.
                    if (sdr == null || !sdr.HasRows)
                    {
                        return null;
                    }

                    if (!sdr.Read())
                    {
                        return null;
                    }

                    for (int i = 0; i < sdr.FieldCount; i++)
                    {
                        string testColumnName = sdr.GetName(i);
                        // Column names are compared ignoring case, so for SELECT a.Id, b.ID the
                        // first column is kept and the second is dropped.
                        if (dic.ContainsKey(testColumnName))
                        {
                            continue;
                        }

                        // ClearNull turns a NULL cell into a default chosen by the column's
                        // declared type, so callers rarely see DBNull from this method.
                        dic.Add(sdr.GetName(i), ClearNull(sdr, i));
                    }
                }
            }

            // Only a per-call connection is disposed; inside a transaction the shared connection
            // stays open for the next call.
            if (trans == null)
            {
                conn.Dispose();
            }

            return dic;
        }
        catch (Exception ex)
        {
            if (trans == null)
            {
                conn.Dispose();
            }

            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as GetSingleWithTrans, but reads the first row into a dictionary; an empty
    /// result gives null.
    /// </summary>
    public Dictionary<string, object> SingleRowWithTrans(string sql)
    {
        using (SQLiteConnection sqlCon = new SQLiteConnection(ConnetString))
        {
            sqlCon.Open();
            using (SQLiteTransaction trans = sqlCon.BeginTransaction())
            {
                try
                {
                    Dictionary<string, object> dic = SingleRow(sql, trans);
                    trans.Commit();
                    return dic;
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw new Exception(ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors SingleRow on the given transaction's connection. It returns null both for an
    /// unusable transaction and for an empty result.
    /// </summary>
    internal Dictionary<string, object> SingleRow(string sql, SQLiteTransaction trans)
    {
        try
        {
            if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
            {
                return null;
            }

            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = trans.Connection;
                cmd.CommandTimeout = SQLiteCommandTimeOut;
                cmd.Transaction = trans;
                cmd.CommandText = sql;
                using (SQLiteDataReader sdr = cmd.ExecuteReader())
                {
                    if (sdr == null || !sdr.HasRows)
                    {
                        return null;
                    }

                    Dictionary<string, object> dic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    if (!sdr.Read())
                    {
                        return null;
                    }

                    for (int i = 0; i < sdr.FieldCount; i++)
                    {
                        string testColumnName = sdr.GetName(i);
                        if (dic.ContainsKey(testColumnName))
                        {
                            continue;
                        }

                        dic.Add(sdr.GetName(i), ClearNull(sdr, i));
                    }
                    return dic;
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// 清理空值
    /// </summary>
    /// <param name="sdr"></param>
    /// <param name="colIndex"></param>
    /// <returns></returns>
    private object ClearNull(SQLiteDataReader sdr, int colIndex)
    {
        // A non-NULL value is returned as the provider gives it, read a second time by GetValue.
        if (sdr.GetValue(colIndex) != DBNull.Value)
        {
            return sdr.GetValue(colIndex);
        }

        // NULL is mapped by the lowercased declared type name. A NULL in a column declared
        // NVARCHAR gives "", one declared REAL gives int 0 rather than a double, and BIT gives
        // false. Any name not listed, such as integer or datetime, gives null.
        switch (sdr.GetDataTypeName(colIndex).ToLower())
        {
            case "varchar":
            case "nvarchar":
            case "text":
            case "char":
            case "ntext":
            case "nchar":
                return "";

            case "numeric":
            case "decimal":
            case "tinyint":
            case "smallint":
            case "real":
            case "float":
            case "money":
            case "int":
            case "bigint":
            case "smallmoney":
                return 0;

            case "bit":
                return false;

            default:
                return null;
        }
    }

    /// <summary>
    /// Reads through Table(sql), so unlike SingleRow, NULL cells stay DBNull.Value here, and an
    /// empty result gives an empty list.
    /// </summary>
    public List<Dictionary<string, object>> GetMultiRow(string sql)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        DataTable table = this.Table(sql);
        if (table != null)
        {
            list = TableToDicList(table);
        }
        return list;
    }

    public Dictionary<string, Dictionary<string, object>> GetMultiRowWithPK(string sql, string primaryKey)
    {
        // Keys compare ignoring case, so a lookup by "a1" finds a row keyed "A1".
        Dictionary<string, Dictionary<string, object>> dicList = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        List<Dictionary<string, object>> metaData = GetMultiRow(sql);
        if (metaData == null || metaData.Count == 0)
        {
            return dicList;
        }

        foreach (var item in metaData)
        {
            // Rows without the key column are skipped. Two rows whose key values give the same
            // text ignoring case, such as A1 and a1, make Add throw ArgumentException.
            if (item.ContainsKey(primaryKey))
            {
                dicList.Add(item[primaryKey].ToString(), item);
            }
        }

        return dicList;
    }

    public static Dictionary<string, object> RowToDic(DataRow dataRow)
    {
        Dictionary<string, object> dicRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // A null row gives an empty dictionary rather than an exception.
        if (dataRow == null || dataRow.Table == null)
        {
            return dicRow;
        }

        foreach (DataColumn column in dataRow.Table.Columns)
        {
            // Values are copied as stored in the DataRow, so NULL stays DBNull.Value.
            dicRow.Add(column.ColumnName, dataRow[column.ColumnName]);
        }
        return dicRow;
    }
    public static List<Dictionary<string, object>> TableToDicList(DataTable srcTable)
    {
        List<Dictionary<string, object>> metaData = new List<Dictionary<string, object>>();
        if (srcTable == null)
        {
            return metaData;
        }

        foreach (DataRow row in srcTable.Rows)
        {
            metaData.Add(RowToDic(row));
        }

        return metaData;
    }
    public static List<Dictionary<string, object>> TableToDicList(DataRow[] srcRows)
    {
        List<Dictionary<string, object>> metaData = new List<Dictionary<string, object>>();
        // Null or empty input gives an empty list; only the first row is checked for an owning
        // table before every row is converted.
        if (srcRows == null || srcRows.Length == 0 || srcRows[0].Table == null)
        {
            return metaData;
        }


        foreach (DataRow row in srcRows)
        {
            metaData.Add(RowToDic(row));
        }
        return metaData;
    }

    /// <summary>
    /// 由select语句 创建一个数据表
    /// </summary>
    /// <param name="sql">查询语句</param>
    public DataTable Table(string sql)
    {
        SQLiteConnection conn = null;
        try
        {
            //如果事务不存在,则创建数据库连接,否则使用事务的连接.
            if (trans == null)
            {
                // The new connection is not opened here, because Fill opens a closed connection
                // and closes it again after loading.
                conn = new SQLiteConnection(ConnetString);
            }
            else
            {
                // Inside a transaction the query runs on sqlconn, which StartTransaction left
                // open, so it sees the transaction's uncommitted changes.
                conn = sqlconn;
            }

            DataTable dt = new DataTable();
            using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, conn))
            {
                if (trans != null)
                {
                    if (da.SelectCommand != null)
                    {
                        da.SelectCommand.Transaction = trans;
                    }

                    if (da.UpdateCommand != null)
                    {
                        da.UpdateCommand.Transaction = trans;
                    }

                    if (da.DeleteCommand != null)
                    {
                        da.DeleteCommand.Transaction = trans;
                    }

                    if (da.InsertCommand != null)
                    {
                        da.InsertCommand.Transaction = trans;
                    }
                }

                da.Fill(dt);
            }

            // Only the per-call connection is disposed; disposing sqlconn here would end the
            // running transaction.
            if (trans == null)
            {
                conn.Dispose();
            }

            return dt;
        }
        catch (Exception ex)
        {
            if (trans == null)
            {
                conn.Dispose();
            }

            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Paged read: the query runs without a LIMIT, and Fill discards the first startIndex rows
    /// while reading and keeps at most resaultCount. A resaultCount of 0 keeps every remaining row.
    /// For example, over 25 rows, startIndex 20 and resaultCount 10 load rows 20 to 24.
    /// </summary>
    public DataTable Table(string sql, int startIndex, int resaultCount, out int totalCount)
    {
        SQLiteConnection conn = null;
        try
        {
            //如果事务不存在,则创建数据库连接,否则使用事务的连接.
            if (trans == null)
            {
                conn = new SQLiteConnection(ConnetString);
            }
            else
            {
                conn = sqlconn;
            }

            DataTable dt = new DataTable();
            using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, conn))
            {
                if (trans != null)
                {
                    da.SelectCommand.Transaction = trans;
                    if (da.UpdateCommand != null) da.UpdateCommand.Transaction = trans;
                    if (da.DeleteCommand != null) da.DeleteCommand.Transaction = trans;
                    if (da.InsertCommand != null) da.InsertCommand.Transaction = trans;
                }
                // totalCount receives Fill's return value, which is the number of rows added to
                // dt. In the example of 25 rows with startIndex 20, that number is 5.
                totalCount = da.Fill(startIndex, resaultCount, dt);
            }
            if (trans == null)
            {
                conn.Dispose();
            }

            return dt;
        }
        catch (Exception ex)
        {
            if (trans == null)
            {
                conn.Dispose();
            }
            throw new Exception(ex.Message);
        }

    }

    /// <summary>
    /// Same paged read, with the row count thrown away.
    /// </summary>
    public DataTable Table(string sql, int startIndex, int resaultCount)
    {
        int totalCount;
        return Table(sql, startIndex, resaultCount, out totalCount);
    }

    /// <summary>
    /// Returns null rather than throwing when the transaction is missing or its connection is
    /// closed, so callers must check for null.
    /// </summary>
    internal DataTable Table(string sql, SQLiteTransaction trans)
    {
        try
        {
            if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
            {
                return null;
            }

            DataTable dt = new DataTable();
            using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, trans.Connection))
            {
                da.SelectCommand.Transaction = trans;
                if (da.UpdateCommand != null) da.UpdateCommand.Transaction = trans;
                if (da.DeleteCommand != null) da.DeleteCommand.Transaction = trans;
                if (da.InsertCommand != null) da.InsertCommand.Transaction = trans;
                da.Fill(dt);
            }
            return dt;
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// 获取数据集
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public DataSet DataSet(string sql)
    {
        SQLiteConnection conn = null;
        try
        {
            if (trans == null)
            {
                conn = new SQLiteConnection(ConnetString);
            }
            else
            {
                conn = sqlconn;
            }

            // Each result set of a multi-statement query becomes its own table in the DataSet,
            // named Table, Table1 and so on, in statement order.
            DataSet ds = new DataSet();
            using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, conn))
            {
                if (trans != null)
                {
                    if (da.SelectCommand != null)
                    {
                        da.SelectCommand.Transaction = trans;
                    }

                    if (da.UpdateCommand != null)
                    {
                        da.UpdateCommand.Transaction = trans;
                    }

                    if (da.DeleteCommand != null)
                    {
                        da.DeleteCommand.Transaction = trans;
                    }

                    if (da.InsertCommand != null)
                    {
                        da.InsertCommand.Transaction = trans;
                    }
                }

                da.Fill(ds);
            }

            if (trans == null)
            {
                conn.Dispose();
            }

            return ds;
        }
        catch (Exception ex)
        {
            if (trans == null)
            {
                conn.Dispose();
            }

            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Fills a DataSet on the given transaction's connection; returns null when the transaction
    /// cannot be used.
    /// </summary>
    internal DataSet DataSet(string sql, SQLiteTransaction trans)
    {
        try
        {
            if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
            {
                return null;
            }

            DataSet ds = new DataSet();
            using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, trans.Connection))
            {
                da.SelectCommand.Transaction = trans;
                if (da.UpdateCommand != null) da.UpdateCommand.Transaction = trans;
                if (da.DeleteCommand != null) da.DeleteCommand.Transaction = trans;
                if (da.InsertCommand != null) da.InsertCommand.Transaction = trans;
                da.Fill(ds);
            }
            return ds;
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// 适用一个单表的更新,不推荐使用多表
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="rows"></param>
    public void BulkUpdate(string tableName, DataRow[] rows)
    {
        // Null or empty input is ignored, and no connection is created.
        if (rows == null || rows.Length == 0)
        {
            return;
        }

        SQLiteConnection conn = null;
        try
        {
            // conn is not opened here, because Update opens a closed connection and closes it
            // again when done.
            if (trans == null)
            {
                conn = new SQLiteConnection(ConnetString);
            }
            else
            {
                conn = sqlconn;
            }

            // The LIMIT 0 query returns no rows, but it gives the adapter and the command builder
            // the table's column and key schema. The builder generates the INSERT, UPDATE and
            // DELETE statements from that schema. tableName is placed into the SQL as written.
            using (SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM " + tableName + " limit 0", conn))
            {
                if (da.SelectCommand != null)
                {
                    da.SelectCommand.Transaction = trans;
                }
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                SQLiteCommandBuilder builder = new SQLiteCommandBuilder(da);

                da.UpdateCommand = builder.GetUpdateCommand();
                da.UpdateCommand.CommandTimeout = SQLiteCommandTimeOut;
                da.DeleteCommand = builder.GetDeleteCommand();
                da.DeleteCommand.CommandTimeout = SQLiteCommandTimeOut;
                da.InsertCommand = builder.GetInsertCommand();
                da.InsertCommand.CommandTimeout = SQLiteCommandTimeOut;

                if (trans != null)
                {
                    if (da.UpdateCommand != null)
                    {
                        da.UpdateCommand.Transaction = trans;
                    }

                    if (da.DeleteCommand != null)
                    {
                        da.DeleteCommand.Transaction = trans;
                    }

                    if (da.InsertCommand != null)
                    {
                        da.InsertCommand.Transaction = trans;
                    }
                }

                // Update sends each row by its RowState: Added rows are inserted, Modified rows
                // updated and Deleted rows deleted, while Unchanged rows are skipped. Rows written
                // successfully have their changes accepted, so a second call sends nothing for
                // them.
                da.Update(rows);
            }

            if (trans == null)
            {
                conn.Dispose();
            }
        }
        catch (Exception)
        {
            if (trans == null)
            {
                conn.Dispose();
            }

            // Rethrown with throw, so callers get the original exception type and stack, unlike
            // the read helpers.
            throw;
        }
    }

    /// <summary>
    /// 单行数据插入,要求一个单一的表，具有标识自动列
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="row"></param>
    public void InsertWithResult(string tableName, DataRow row)
    {
        // A null row is ignored, and nothing is inserted.
        if (row == null)
        {
            return;
        }

        SQLiteConnection conn = null;
        try
        {
            if (trans == null)
            {
                conn = new SQLiteConnection(ConnetString);
            }
            else
            {
                conn = sqlconn;
            }

            // This method runs a command directly rather than through an adapter, so the
            // connection has to be opened here.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            DataTable dt = row.Table;
            List<string> columns = new List<string>();
            List<object> values = new List<object>();

            foreach (DataColumn column in dt.Columns)
            {
                // Auto-increment columns are left for the database to fill.
                if (column.AutoIncrement)
                {// 自动增长列不写.
                    continue;
                }
                columns.Add(column.ColumnName);
                //处理时间类型
                if (column.DataType.FullName == "System.DateTime")
                {
                    // DateTime values are written as text to the minute. A NULL cell gets the
                    // current local time, and any other value is parsed from its string form and
                    // reformatted, so its seconds are dropped.
                    values.Add(row[column.ColumnName] == null || row[column.ColumnName] == DBNull.Value ?
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm") :
                            DateTime.Parse(row[column.ColumnName].ToString()).ToString("yyyy-MM-dd HH:mm"));
                }
                else if (column.DataType.IsValueType)
                {
                    // A NULL in any other value-type column becomes int 0, so a NULL bool or
                    // double column is also written as 0.
                    values.Add(row[column.ColumnName] == null || row[column.ColumnName] == DBNull.Value ? 0 : row[column.ColumnName]);
                }
                else
                {
                    values.Add(row[column.ColumnName]);
                }
            }

            List<string> paramNames = new List<string>();
            for (int index = 0; index < values.Count; index++)
            {
                paramNames.Add("@p" + index);
            }

            // Column names are bracket-quoted, tableName is used as written, and values go in as
            // @p0, @p1 and so on, in column order. For example, three non-auto columns give
            // VALUES(@p0,@p1,@p2). The appended select last_insert_rowid() returns the rowid of
            // the row just inserted on this connection.
            string sql = @"INSERT INTO " + tableName + "([" + string.Join("],[", columns) + "]) VALUES(" +
                string.Join(",", paramNames) + @")" + @";select last_insert_rowid() as id;";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                for (int index = 0; index < values.Count; index++)
                {
                    // Every value is bound as it is, so numbers and booleans keep their type
                    // whatever the culture, and null or DBNull is stored as NULL.
                    cmd.Parameters.AddWithValue(paramNames[index], values[index] ?? DBNull.Value);
                }
                // Assigning a null trans is allowed; the insert then commits on its own.
                cmd.Transaction = trans;
                // The scalar result is the new rowid. The row's table must have a column named id,
                // or the assignment throws.
                row["id"] = cmd.ExecuteScalar();
            }

            if (trans == null)
            {
                conn.Dispose();
            }
        }
        catch
        {
            if (trans == null)
            {
                conn.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// 适用一个单表的插入,不推荐使用多表
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="rows"></param>
    public int InsertWithResult(string tableName, DataRow[] rows)
    {
        int result = 0;
        if (rows == null || rows.Length == 0)
        {
            return result;
        }

        SQLiteConnection conn = null;
        try
        {
            if (trans == null)
            {
                conn = new SQLiteConnection(ConnetString);
            }
            else
            {
                conn = sqlconn;
            }

            // As in BulkUpdate, the empty query only supplies the schema that the command builder
            // needs to generate the insert statement.
            using (SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM " + tableName + " limit 0", conn))
            {
                if (da.SelectCommand != null)
                {
                    da.SelectCommand.Transaction = trans;
                }
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                SQLiteCommandBuilder builder = new SQLiteCommandBuilder(da);

                // 禁用更新,删除, 启用插入
                da.InsertCommand = builder.GetInsertCommand();
                // With FirstReturnedRecord, any row that the insert command returns is copied back
                // into the DataRow it came from.
                da.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
                da.InsertCommand.CommandTimeout = SQLiteCommandTimeOut;


                if (trans != null && da.InsertCommand != null)
                {
                    da.InsertCommand.Transaction = trans;
                }

                // Update returns the number of rows written; Unchanged rows are skipped and not
                // counted.
                result = da.Update(rows);
            }

            if (trans == null)
            {
                conn.Dispose();
            }
        }
        catch (Exception ex)
        {
            if (trans == null)
            {
                conn.Dispose();
            }

            throw ex;
        }

        return result;
    }

    /// <summary>
    /// 关闭连接
    /// </summary>
    public void Dispose()
    {
        try
        {
            // After EndTransaction the shared connection is null and nothing is done here. A
            // connection opened by GetSingle or NonQuery outside a transaction is closed here.
            if (sqlconn != null)
            {
                // A transaction that EndTransaction did not commit is rolled back. Errors raised
                // during rollback or close are swallowed.
                if (trans != null && sqlconn.State == ConnectionState.Open)
                {
                    trans.Rollback();
                    trans.Dispose();
                }
                // The connection is disposed, but neither field is cleared, so this instance
                // should not be used after Dispose.
                sqlconn.Dispose();
            }
        }
        catch
        {
        }
    }
}
