/*
 * Runs SQL text against SQLite and returns readers, scalars, row dictionaries, DataTables or
 * DataSets, and writes DataRows back through data adapters. After StartTransaction, the fields
 * sqlconn and trans make the public methods share one connection and transaction; otherwise each
 * call opens its own connection and disposes it before returning. EndTransaction commits that
 * transaction and Dispose rolls back anything still uncommitted, so the usual order is
 * StartTransaction, then the calls, then EndTransaction, all inside a using block. The WithTrans
 * methods wrap one statement in a short transaction on a fresh connection via internal overloads.
 * Most failures are rethrown as a new exception carrying only the message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace System
{
    public class SqliteSvr : IDisposable
    {
        /// <summary>
        /// Connection opened by StartTransaction. While trans is set, Table, DataSet, SingleRow,
        /// BulkUpdate and both InsertWithResult overloads use it directly, whereas GetDataReader,
        /// GetSingle and NonQuery reach the same connection through trans.Connection.
        /// </summary>
        private SQLiteConnection sqlconn;
        /// <summary>
        /// Non-null from StartTransaction until EndTransaction. Most public methods test it to
        /// choose between the shared connection and one of their own, and to decide whether to
        /// dispose that connection afterwards.
        /// </summary>
        private SQLiteTransaction trans;
        /// <summary>
        /// Reads the SqliteConn app setting on each call. A missing key makes ToString throw
        /// NullReferenceException, which the catch turns into an empty string, as it does any other
        /// failure while reading configuration.
        /// </summary>
        private static string GetConnectStr()
        {
            try
            {
                return ConfigurationManager.AppSettings["SqliteConn"].ToString().Trim();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// A connection string given to the constructor wins. When that is null or empty, the
        /// configuration value is looked up again on every access rather than stored in the field.
        /// </summary>
        internal string ConnetString
        {
            get
            {
                if (!string.IsNullOrEmpty(this._connectStr) && this._connectStr.Length > 0)
                {
                    return this._connectStr;
                }
                return SqliteSvr.GetConnectStr();

            }
        }
        /// <summary>
        /// 是否开启Sql调试模式，开启后异常信息附带sql语句
        /// </summary>
        public static bool EnableDebug
        {
            // Only the text true, in any letter case, switches debug on; a missing key or any
            // other text such as 1 or yes leaves it off. The setting is read from configuration on
            // every access, which happens inside each catch that wraps an error.
            get
            {
                if (ConfigurationManager.AppSettings["SqlDebug"] == null)
                {
                    return false;
                }
                if (ConfigurationManager.AppSettings["SqlDebug"].ToString().ToLower() == "true")
                {
                    return true;
                }
                return false;
            }
        }
        public int SQLiteCommandTimeOut
        {
            // Seconds assigned to each command's CommandTimeout. A missing key, or text that
            // int.TryParse rejects such as 30s, falls back to 30, while any parsable value,
            // including 0, is returned as it is.
            get
            {
                if (ConfigurationManager.AppSettings["SQLiteCommandTimeOut"] == null)
                {
                    return 30;
                }
                int result;
                if (int.TryParse(ConfigurationManager.AppSettings["SQLiteCommandTimeOut"].ToString(), out result))
                {
                    return result;
                }
                return 30;
            }

        }


        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        private string _connectStr = "";
        /// <summary>
        /// SqliteSvr无参构造函数，配置文件读取数据库连接字符串
        /// </summary>
        public SqliteSvr()
        {
        }

        /// <summary>
        /// SqliteSvr构造函数
        /// </summary>
        /// <param name="connectString">连接字符串</param>
        public SqliteSvr(string connectString)
        {
            // An empty string here still falls back to the SqliteConn setting, because
            // ConnetString only uses a non-empty value.
            this._connectStr = connectString;
        }

        /// <summary>
        /// 开启事务能力
        /// </summary>
        /// <returns></returns>
        public SQLiteTransaction StartTransaction()
        {
            // Opens a dedicated connection and begins a transaction on it, storing both in fields.
            // From here until EndTransaction or Dispose, the public query methods run on this
            // connection inside this transaction.
            this.sqlconn = new SQLiteConnection(this.ConnetString);
            this.sqlconn.Open();
            this.trans = this.sqlconn.BeginTransaction();
            return this.trans;
        }
        /// <summary>
        /// 提交事务
        /// </summary>
        public void EndTransaction()
        {
            // Without a started transaction there is nothing to do.
            if (this.trans != null && this.trans.Connection != null)
            {
                // The commit only happens while the connection is still open. In either case the
                // connection is disposed afterwards, while sqlconn keeps its reference to the
                // disposed object.
                if (this.trans != null && this.sqlconn.State == ConnectionState.Open)
                {
                    this.trans.Commit();
                    this.trans.Dispose();
                }
                this.sqlconn.Dispose();
            }
            // Later calls run on connections of their own again.
            this.trans = null;
        }
        /// <summary>
        /// 返回数据Reader
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public SQLiteDataReader GetDataReader(string sql)
        {
            try
            {
                SQLiteConnection connection = null;
                SQLiteDataReader result;
                try
                {
                    // Inside a transaction the reader shares the transaction's connection, which
                    // stays open after the reader is disposed because CommandBehavior.Default is
                    // used below.
                    if (this.trans != null && this.trans.Connection != null)
                    {
                        connection = this.trans.Connection;
                    }
                    else
                    {
                        connection = new SQLiteConnection(this.ConnetString);
                        connection.Open();
                    }
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.CommandTimeout = this.SQLiteCommandTimeOut;
                        cmd.Connection = connection;
                        cmd.CommandText = sql;
                        if (this.trans != null)
                        {
                            cmd.Transaction = this.trans;
                        }
                        // Outside a transaction the connection opened here closes when the caller
                        // disposes the reader.
                        result = cmd.ExecuteReader(this.trans == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                    }
                }
                catch
                {
                    // Only a connection opened by this call is disposed on failure; the
                    // transaction's connection stays open for later calls.
                    if (this.trans == null && connection != null)
                    {
                        connection.Dispose();
                    }
                    throw;
                }
                return result;
            }
            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    // For the message no such table: t and the sql select * from t, the text
                    // becomes no such table: tselect * from t, since nothing separates the two
                    // parts.
                    throw new Exception(ex.Message + sql);
                }
                // Only the message survives; the original exception type, inner exception and
                // stack trace are not passed on.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 查询单行单列
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>数据对象</returns>
        public object GetSingle(string sql)
        {
            try
            {
                SQLiteConnection conn = null;
                object executeScalar;
                try
                {
                    if (this.trans != null && this.trans.Connection != null)
                    {
                        conn = this.trans.Connection;
                    }
                    else
                    {
                        conn = new SQLiteConnection(this.ConnetString);
                        conn.Open();
                    }
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.CommandTimeout = this.SQLiteCommandTimeOut;
                        cmd.Connection = conn;
                        cmd.CommandText = sql;
                        if (this.trans != null)
                        {
                            cmd.Transaction = this.trans;
                        }
                        // The first column of the first row is returned as ExecuteScalar gives it:
                        // null when the query yields no rows and DBNull.Value when that cell is
                        // NULL, with no conversion such as ClearNull applies.
                        executeScalar = cmd.ExecuteScalar();
                    }
                }
                finally
                {
                    // Runs on success and failure alike. A connection opened here is disposed
                    // before the result is returned or the error rewrapped, while the
                    // transaction's connection is left open.
                    if (this.trans == null)
                    {
                        conn?.Dispose();
                    }
                }
                return executeScalar;
            }

            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 查询单行单列
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>数据对象</returns>
        public object GetSingleWithTrans(string sql)
        {
            // Ignores any transaction started by StartTransaction and opens its own connection and
            // transaction. The statement therefore commits on its own even while an outer
            // transaction is pending, and committing after ExecuteScalar keeps the effects of a
            // statement that also writes.
            try
            {
                object result;
                using (SQLiteConnection conn = new SQLiteConnection(this.ConnetString))
                {
                    conn.Open();
                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            result = this.GetSingle(sql, transaction);
                            transaction.Commit();
                        }
                        catch
                        {
                            // Rollback runs before the using blocks dispose the transaction and
                            // connection; the error then goes to the outer catch, which wraps it
                            // again.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 查询单行单列
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="trans">事务对象</param>
        /// <returns>数据对象</returns>
        internal object GetSingle(string sql, SQLiteTransaction trans)
        {
            try
            {
                object executeScalar;
                // A null, detached or closed transaction gives null without touching the database,
                // and a caller cannot tell this apart from a query that returned no rows.
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                {
                    executeScalar = null;
                }
                else
                {
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.CommandTimeout = this.SQLiteCommandTimeOut;
                        cmd.Connection = trans.Connection;
                        cmd.Transaction = trans;
                        cmd.CommandText = sql;
                        executeScalar = cmd.ExecuteScalar();
                    }
                }
                return executeScalar;
            }

            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// 更新数据库
        /// </summary>
        /// <param name="sql">sql语句</param>
        public void NonQuery(string sql)
        {
            // Executes a statement with no result set. The affected row count from ExecuteNonQuery
            // is not returned, so an UPDATE that matches no rows completes without any sign.
            SQLiteConnection conn = null;
            try
            {
                if (this.trans != null && this.trans.Connection != null)
                {
                    conn = this.trans.Connection;
                }
                else
                {
                    conn = new SQLiteConnection(this.ConnetString);
                    conn.Open();
                }
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandTimeout = this.SQLiteCommandTimeOut;
                    cmd.CommandText = sql;
                    // Assigned even when trans is null, which leaves the command outside any
                    // transaction.
                    cmd.Transaction = this.trans;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
            finally
            {
                // The finally block runs after the catch has built its replacement exception, so a
                // connection opened here is disposed whether the statement succeeds or fails.
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
            }
        }
        /// <summary>
        /// 更新数据库
        /// </summary>
        /// <param name="sql">sql语句</param>
        public void NonQueryWithTrans(string sql)
        {
            // Opens its own connection and short transaction whatever the StartTransaction state,
            // and commits only if the statement succeeds. Unlike most methods here, failures
            // surface as ApplicationException, and because NonQuery(sql, transaction) has already
            // wrapped the error, only its message reaches the caller.
            using (SQLiteConnection conn = new SQLiteConnection(this.ConnetString))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        this.NonQuery(sql, transaction);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        if (SqliteSvr.EnableDebug)
                        {
                            throw new ApplicationException(ex.Message + sql);
                        }
                        throw new ApplicationException(ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// 更新数据库
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="trans">事务对象</param>
        internal void NonQuery(string sql, SQLiteTransaction trans)
        {
            try
            {
                // When the transaction is null or detached, or its connection is not open, nothing
                // is executed and no error is raised.
                if (trans != null && trans.Connection != null && trans.Connection.State == ConnectionState.Open)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = trans.Connection;
                        cmd.CommandTimeout = this.SQLiteCommandTimeOut;
                        cmd.Transaction = trans;
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 返回一行数据
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public Dictionary<string, object> SingleRow(string sql)
        {
            // Returns the first row of the result as a case-insensitive dictionary, or null when
            // the query gives no rows; any further rows are not read.
            SQLiteConnection conn = null;
            Dictionary<string, object> result;
            try
            {
                // Both trans and trans.Connection are tested here, but the connection then taken
                // is sqlconn, the one StartTransaction opened.
                if (this.trans == null || this.trans.Connection == null)
                {
                    conn = new SQLiteConnection(this.ConnetString);
                }
                else
                {
                    // Within a transaction the connection opened by StartTransaction is reused,
                    // and it is not disposed below.
                    conn = this.sqlconn;
                }
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                // Keys compare with OrdinalIgnoreCase, so row["NAME"] and row["name"] find the
                // same column.
                Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = sql;
                    cmd.CommandTimeout = this.SQLiteCommandTimeOut;
                    if (this.trans != null)
                    {
                        cmd.Transaction = this.trans;
                    }
                    using (SQLiteDataReader sdr = cmd.ExecuteReader())
                    {
                        if (sdr == null || !sdr.HasRows)
                        {
                            dictionary = null;

                        }
                        else
                        {
                            if (!sdr.Read())
                            {
                                dictionary = null;
                            }
                            else
                            {
                                for (int i = 0; i < sdr.FieldCount; i++)
                                {
                                    string name = sdr.GetName(i);
                                    // Duplicate column names keep only the first value. For SELECT
                                    // a.id, b.id both columns are named id, so the dictionary gets
                                    // one entry holding a.id. Names that differ only in case, such
                                    // as Id and ID, also collapse into one entry.
                                    if (!dictionary.ContainsKey(name))
                                    {
                                        dictionary.Add(name, this.ClearNull(sdr, i));
                                    }
                                }
                            }
                        }
                    }
                }
                // Disposed here on success, and in the catch on failure, but only when this call
                // opened the connection.
                if (this.trans == null)
                {
                    conn.Dispose();
                }
                result = dictionary;
            }
            catch (Exception ex)
            {
                // If the constructor itself threw, conn is still null here.
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// 返回一行数据
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public Dictionary<string, object> SingleRowWithTrans(string sql)
        {
            // Runs the query inside a fresh connection and transaction of its own, independent of
            // StartTransaction. The result is null when the internal overload finds no rows.
            Dictionary<string, object> result;
            using (SQLiteConnection conn = new SQLiteConnection(this.ConnetString))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        result = this.SingleRow(sql, transaction);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        if (SqliteSvr.EnableDebug)
                        {
                            throw new Exception(ex.Message + sql);
                        }
                        throw new Exception(ex.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 返回一行数据
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="trans">事务对象</param>
        /// <returns></returns>
        internal Dictionary<string, object> SingleRow(string sql, SQLiteTransaction trans)
        {
            Dictionary<string, object> result;
            try
            {
                // A null, detached or closed transaction yields null, the same as a query without
                // rows.
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                {
                    result = null;
                }
                else
                {
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = trans.Connection;
                        cmd.CommandTimeout = this.SQLiteCommandTimeOut;
                        cmd.Transaction = trans;
                        cmd.CommandText = sql;
                        using (SQLiteDataReader sdr = cmd.ExecuteReader())
                        {
                            if (sdr == null || !sdr.HasRows)
                            {
                                result = null;

                            }
                            else
                            {
                                Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                if (!sdr.Read())
                                {
                                    result = null;
                                }
                                else
                                {
                                    for (int i = 0; i < sdr.FieldCount; i++)
                                    {
                                        string name = sdr.GetName(i);
                                        if (!dictionary.ContainsKey(name))
                                        {
                                            dictionary.Add(name, this.ClearNull(sdr, i));
                                        }
                                    }
                                    result = dictionary;
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
            return result;
        }
        /// <summary>
        /// 清除空值
        /// </summary>
        /// <param name="sdr">数据阅读器</param>
        /// <param name="colIndex">序列索引</param>
        /// <returns>清除空值后的值</returns>
        private object ClearNull(SQLiteDataReader sdr, int colIndex)
        {
            // Non-NULL values pass through unchanged. A NULL is replaced according to the column's
            // declared type name, compared in lower case: text types give string.Empty, numeric
            // types give 0, bit gives false, and any other type name, such as date or blob, gives
            // null.
            object value = sdr.GetValue(colIndex);
            if (value != DBNull.Value)
            {
                return value;
            }
            string dataTypeName = sdr.GetDataTypeName(colIndex);
            switch (dataTypeName.ToLower())
            {
                case "varchar":
                case "nvarchar":
                case "text":
                case "ntext":
                case "char":
                case "nchar":
                    return string.Empty;
                case "int":
                case "bigint":
                case "numeric":
                case "decimal":
                case "float":
                case "real":
                case "smallint":
                case "smallmoney":
                case "tinyint":
                case "money":
                    // The same boxed int 0 is returned for decimal, real and money columns. A
                    // caller unboxing the value straight to decimal or double therefore gets
                    // InvalidCastException.
                    return 0;
                case "bit":
                    return false;
            }
            return null;
        }
        /// <summary>
        /// 返回多行数据
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public List<Dictionary<string, object>> GetMultiRow(string sql)
        {
            // Goes through Table and TableToDicList, so unlike SingleRow a NULL cell arrives as
            // DBNull.Value rather than a ClearNull default. A query with no rows gives an empty
            // list, not null.
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            DataTable dataTable = this.Table(sql);
            if (dataTable != null)
            {
                result = SqliteSvr.TableToDicList(dataTable);
            }
            return result;
        }
        /// <summary>
        /// 返回多行数据,以字段为键
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="primaryKey">主键字段(为键)</param>
        /// <returns></returns>
        public Dictionary<string, Dictionary<string, object>> GetMultiRowWithPK(string sql, string primaryKey)
        {
            // Indexes rows by the text of the primaryKey column, compared without regard to case.
            // Rows lacking that column are skipped. Two rows whose key text matches, such as abc
            // and ABC, make Dictionary.Add throw ArgumentException.
            Dictionary<string, Dictionary<string, object>> dictionary = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            List<Dictionary<string, object>> multiRow = this.GetMultiRow(sql);
            if (multiRow == null || multiRow.Count == 0)
            {
                return dictionary;
            }
            foreach (Dictionary<string, object> current in multiRow)
            {
                if (current.ContainsKey(primaryKey))
                {
                    // ToString turns numeric keys into text, so an integer id of 7 is stored under
                    // the key "7".
                    dictionary.Add(current[primaryKey].ToString(), current);
                }
            }
            return dictionary;
        }
        
        /// <summary>
        /// 返回一行数据到字典
        /// </summary>
        /// <param name="dataRow">数据行</param>
        /// <returns></returns>
        public static Dictionary<string, object> RowToDic(DataRow dataRow)
        {
            // Copies every column of the row's table into a case-insensitive dictionary, keeping
            // DBNull.Value as stored. A null row, or one without a table, gives an empty
            // dictionary.
            Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (dataRow == null || dataRow.Table == null)
            {
                return dictionary;
            }
            foreach (DataColumn dataColumn in dataRow.Table.Columns)
            {
                dictionary.Add(dataColumn.ColumnName, dataRow[dataColumn.ColumnName]);
            }
            return dictionary;
        }
        /// <summary>
        /// 返回数据表到列表
        /// </summary>
        /// <param name="srcTable">数据表</param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> TableToDicList(DataTable srcTable)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            if (srcTable == null)
            {
                return list;
            }
            foreach (DataRow dataRow in srcTable.Rows)
            {
                list.Add(SqliteSvr.RowToDic(dataRow));
            }
            return list;
        }

        /// <summary>
        /// 返回数据表到列表
        /// </summary>
        /// <param name="srcRows">数据表</param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> TableToDicList(DataRow[] srcRows)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            // Only the first row's table is checked; each row is then converted with its own
            // table's columns by RowToDic.
            if (srcRows == null || srcRows.Length == 0 || srcRows[0].Table == null)
            {
                return list;
            }
            foreach (DataRow dataRow in srcRows)
            {
                list.Add(SqliteSvr.RowToDic(dataRow));
            }
            return list;
        }
        /// <summary>
        /// sql查询语句将结果集存入数据表对象
        /// </summary>
        /// <param name="sql">sql查询语句</param>
        /// <returns></returns>
        public DataTable Table(string sql)
        {
            SQLiteConnection conn = null;
            try
            {
                // Here only trans is tested, not trans.Connection; EndTransaction clears trans.
                if (this.trans == null)
                {
                    // This new connection is never opened here. DbDataAdapter.Fill opens a closed
                    // connection itself and closes it again when done, after which it is disposed
                    // below.
                    conn = new SQLiteConnection(this.ConnetString);
                }
                else
                {
                    conn = this.sqlconn;
                }
                DataTable dataTable = new DataTable();
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, conn))
                {
                    if (this.trans != null)
                    {
                        if (da.SelectCommand != null) da.SelectCommand.Transaction = this.trans;
                        if (da.UpdateCommand != null) da.UpdateCommand.Transaction = this.trans;
                        if (da.DeleteCommand != null) da.DeleteCommand.Transaction = this.trans;
                        if (da.InsertCommand != null) da.InsertCommand.Transaction = this.trans;
                    }
                    da.Fill(dataTable);
                }
                if (this.trans == null)
                {
                    conn.Dispose();
                }
                return dataTable;
            }
            catch (Exception ex)
            {
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// sql查询语句将结果集存入数据表对象
        /// </summary>
        /// <param name="sql">sql查询语句</param>
        /// <param name="startIndex">起始记录索引</param>
        /// <param name="resaultCount">记录条数</param>
        /// <param name="totalCount">填充的行数</param>
        /// <returns></returns>
        public DataTable Table(string sql, int startIndex, int resaultCount, out int totalCount)
        {
            SQLiteConnection conn = null;
            try
            {
                if (this.trans == null)
                {
                    conn = new SQLiteConnection(this.ConnetString);
                }
                else
                {
                    conn = this.sqlconn;
                }
                DataTable dataTable = new DataTable();
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, conn))
                {
                    if (this.trans != null)
                    {
                        if (da.SelectCommand != null) da.SelectCommand.Transaction = this.trans;
                        if (da.UpdateCommand != null) da.UpdateCommand.Transaction = this.trans;
                        if (da.DeleteCommand != null) da.DeleteCommand.Transaction = this.trans;
                        if (da.InsertCommand != null) da.InsertCommand.Transaction = this.trans;
                    }
                    // Fill skips the first startIndex records and adds at most resaultCount rows,
                    // so startIndex 20 and resaultCount 10 give records 20 to 29, counted from
                    // zero. A resaultCount of 0 takes every record from startIndex on. totalCount
                    // receives the number of rows actually added, not the size of the whole
                    // result.
                    totalCount = da.Fill(startIndex, resaultCount, dataTable);
                }
                if (this.trans == null)
                {
                    conn.Dispose();
                }
                return dataTable;
            }
            catch (Exception ex)
            {
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// sql查询语句将结果集存入数据表对象
        /// </summary>
        /// <param name="sql">sql查询语句</param>
        /// <param name="startIndex">起始记录索引</param>
        /// <param name="resaultCount">记录条数</param>
        /// <returns></returns>
        public DataTable Table(string sql, int startIndex, int resaultCount)
        {
            int num;
            // The count of filled rows is dropped here; callers that need it use the overload with
            // the out parameter.
            return this.Table(sql, startIndex, resaultCount, out num);
        }

        /// <summary>
        /// sql查询语句将结果集存入数据表对象
        /// </summary>
        /// <param name="sql">sql查询语句</param>
        /// <param name="trans">事务对象</param>
        /// <returns></returns>
        internal DataTable Table(string sql, SQLiteTransaction trans)
        {
            DataTable result;
            try
            {
                // Unlike the public Table, which always returns a table or throws, this overload
                // returns null when the transaction is null or detached, or its connection is not
                // open.
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                {
                    result = null;

                }
                else
                {
                    DataTable dataTable = new DataTable();
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, trans.Connection))
                    {
                        if (da.SelectCommand != null) da.SelectCommand.Transaction = trans;
                        if (da.UpdateCommand != null) da.UpdateCommand.Transaction = trans;
                        if (da.DeleteCommand != null) da.DeleteCommand.Transaction = trans;
                        if (da.InsertCommand != null) da.InsertCommand.Transaction = trans;
                        da.Fill(dataTable);
                    }
                    result = dataTable;
                }
            }
            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
            return result;
        }
        /// <summary>
        /// sql查询语句将结果集存入数据集
        /// </summary>
        /// <param name="sql">sql查询语句</param>
        /// <returns></returns>
        public DataSet DataSet(string sql)
        {
            SQLiteConnection conn = null;
            try
            {
                if (this.trans == null)
                {
                    conn = new SQLiteConnection(this.ConnetString);
                }
                else
                {
                    conn = this.sqlconn;
                }
                // Fill adds one DataTable per result set, named Table, Table1 and so on. SQL text
                // with two SELECT statements separated by a semicolon therefore fills two tables.
                DataSet dataSet = new DataSet();
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, conn))
                {
                    if (this.trans != null)
                    {
                        if (da.SelectCommand != null) da.SelectCommand.Transaction = this.trans;
                        if (da.UpdateCommand != null) da.UpdateCommand.Transaction = this.trans;
                        if (da.DeleteCommand != null) da.DeleteCommand.Transaction = this.trans;
                        if (da.InsertCommand != null) da.InsertCommand.Transaction = this.trans;
                    }
                    da.Fill(dataSet);
                }
                if (this.trans == null)
                {
                    conn.Dispose();
                }
                return dataSet;
            }
            catch (Exception ex)
            {
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// sql查询语句将结果集存入数据集
        /// </summary>
        /// <param name="sql">sql查询语句</param>
        /// <param name="trans">事务对象</param>
        /// <returns></returns>
        internal DataSet DataSet(string sql, SQLiteTransaction trans)
        {
            DataSet result;
            try
            {
                // A null, detached or closed transaction yields null instead of an empty DataSet.
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                {
                    result = null;

                }
                else
                {
                    DataSet dataSet = new DataSet();
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, trans.Connection))
                    {
                        if (da.SelectCommand != null) da.SelectCommand.Transaction = trans;
                        if (da.UpdateCommand != null) da.UpdateCommand.Transaction = trans;
                        if (da.DeleteCommand != null) da.DeleteCommand.Transaction = trans;
                        if (da.InsertCommand != null) da.InsertCommand.Transaction = trans;
                        da.Fill(dataSet);
                    }
                    result = dataSet;
                }
            }
            catch (Exception ex)
            {
                if (SqliteSvr.EnableDebug)
                {
                    throw new Exception(ex.Message + sql);
                }
                throw new Exception(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// 数据库批量更新(update语句)
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="rows">数据列</param>
        public void BulkUpdate(string tableName, DataRow[] rows)
        {
            // Writes the rows back according to their RowState: Added rows are inserted, Modified
            // rows updated and Deleted rows deleted, while Unchanged rows are skipped. Null or
            // empty input returns without creating a connection.
            if (rows == null || rows.Length == 0)
            {
                return;
            }
            SQLiteConnection conn = null;
            try
            {
                if (this.trans == null)
                {
                    conn = new SQLiteConnection(this.ConnetString);
                }
                else
                {
                    conn = this.sqlconn;
                }
                // The query with limit 0 fetches no rows; it only gives the command builder the
                // table's schema, and AddWithKey pulls in the key columns that the generated
                // UPDATE and DELETE statements need in their WHERE clauses. tableName goes into
                // the SQL text as it is.
                using (SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM " + tableName + " limit 0", conn))
                {
                    // The select command joins the transaction before the builder uses it, so the
                    // schema read runs inside that transaction. Outside one, trans is null and the
                    // command stays plain.
                    if (da.SelectCommand != null) da.SelectCommand.Transaction = this.trans;
                    da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    SQLiteCommandBuilder builder = new SQLiteCommandBuilder(da);
                    // Without key column information, such as for a table with no primary key, the
                    // builder cannot generate this statement and throws InvalidOperationException.
                    da.UpdateCommand = builder.GetUpdateCommand();
                    da.UpdateCommand.CommandTimeout = this.SQLiteCommandTimeOut;
                    da.DeleteCommand = builder.GetDeleteCommand();
                    da.DeleteCommand.CommandTimeout = this.SQLiteCommandTimeOut;
                    da.InsertCommand = builder.GetInsertCommand();
                    da.InsertCommand.CommandTimeout = this.SQLiteCommandTimeOut;

                    if (this.trans != null)
                    {
                        if (da.UpdateCommand != null) da.UpdateCommand.Transaction = this.trans;
                        if (da.DeleteCommand != null) da.DeleteCommand.Transaction = this.trans;
                        if (da.InsertCommand != null) da.InsertCommand.Transaction = this.trans;
                    }
                    // Update opens a closed connection itself and closes it afterwards, and calls
                    // AcceptChanges on each row it writes. An UPDATE or DELETE that affects no
                    // rows raises DBConcurrencyException and stops the remaining rows.
                    da.Update(rows);
                }
                if (this.trans == null)
                {
                    conn.Dispose();
                }
            }
            catch
            {
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
                // Unlike the query methods, the original exception is rethrown unchanged, without
                // the SQL text.
                throw;
            }
        }

        /// <summary>
        /// 单行数据插入(返回ID)
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="row">数据行</param>
        public void InsertWithResult(string tableName, DataRow row)
        {
            // Inserts one row built from the row's own table columns, skipping AutoIncrement
            // columns, then reads last_insert_rowid in the same command and writes it into
            // row["id"]. A null row returns without touching the database.
            if (row == null)
            {
                return;
            }
            SQLiteConnection conn = null;
            try
            {
                if (this.trans == null)
                {
                    conn = new SQLiteConnection(this.ConnetString);
                }
                else
                {
                    conn = this.sqlconn;
                }
                // The connection is opened explicitly because ExecuteScalar, unlike a data
                // adapter, needs an open connection. In a transaction the shared connection is
                // already open.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                // Column names come from row.Table, not from the database, so every
                // non-AutoIncrement column of that DataTable must exist in tableName or the INSERT
                // fails.
                DataTable dt = row.Table;
                List<string> fields = new List<string>();
                List<object> values = new List<object>();
                foreach (DataColumn c in dt.Columns)
                {
                    if (!c.AutoIncrement)
                    {
                        fields.Add(c.ColumnName);
                        // A DateTime is stored as text in yyyy-MM-dd HH:mm, so seconds are dropped
                        // and 10:15:42 becomes 10:15. A missing value is replaced by the current
                        // time rather than NULL, and the value is converted through ToString and
                        // DateTime.Parse in the current culture.
                        if (c.DataType.FullName == "System.DateTime")
                        {
                            values.Add(row[c.ColumnName] == null || row[c.ColumnName] == DBNull.Value ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : DateTime.Parse(row[c.ColumnName].ToString()).ToString("yyyy-MM-dd HH:mm"));
                        }
                        else if (c.DataType.IsValueType)
                        {
                            // Other value-type columns get the int 0 for NULL, so an empty bool or
                            // decimal column is written as 0 rather than NULL.
                            values.Add(row[c.ColumnName] == null || row[c.ColumnName] == DBNull.Value ? 0 : row[c.ColumnName]);
                        }
                        else
                        {
                            // Reference-type values such as strings pass on unchanged, so a NULL
                            // string column stays DBNull and is stored as NULL.
                            values.Add(row[c.ColumnName]);
                        }
                    }
                }
                // Column names are bracketed but tableName is not. Parameters are numbered @p0..
                // in the same order as fields and values.
                string sql = "INSERT INTO " + tableName + "([" + string.Join("],[", fields) + "]) VALUES(" + string.Join(",", fields.Select((f, i) => "@p" + i)) + ")";
                // The trailing SELECT reports last_insert_rowid(), the rowid SQLite assigned to
                // this INSERT on this connection, and ExecuteScalar's result is what is written
                // into row["id"].
                using (SQLiteCommand command = new SQLiteCommand(sql + ";select last_insert_rowid() as id;", conn))
                {
                    for (int i = 0; i < values.Count; i++)
                    {
                        // Every value is bound as it is, so numbers and booleans keep their type
                        // whatever the culture, and null is stored as NULL.
                        command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                    }
                    // This joins the shared transaction, or no transaction when trans is null.
                    command.Transaction = this.trans;
                    // The table behind row must have an "id" column, otherwise this throws
                    // ArgumentException.
                    row["id"] = command.ExecuteScalar();
                }

                if (this.trans == null)
                {
                    conn.Dispose();
                }
            }
            catch
            {
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
                throw;
            }
        }


        /// <summary>
        /// 数据库批量更新(insert语句)
        /// </summary>
        /// <param name="tableName">更新表名</param>
        /// <param name="rows">数据行</param>
        /// <param name="action">自定义更新语句执行,返回受影响行</param>
        public int InsertWithResult(string tableName, DataRow[] rows, Func<string, string> action)
        {
            // Inserts the Added rows with a builder-generated INSERT that action may rewrite, and
            // returns the count that Update reports. Null or empty input returns 0.
            int result = 0;
            if (rows == null || rows.Length == 0)
            {
                return result;
            }
            SQLiteConnection conn = null;
            try
            {
                if (this.trans == null)
                {
                    conn = new SQLiteConnection(this.ConnetString);
                }
                else
                {
                    conn = this.sqlconn;
                }
                using (SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM " + tableName + " limit 0", conn))
                {
                    if (da.SelectCommand != null) da.SelectCommand.Transaction = this.trans;
                    da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    SQLiteCommandBuilder builder = new SQLiteCommandBuilder(da);
                    // Only an insert command is set, so rows in the Modified or Deleted state make
                    // Update throw InvalidOperationException for the missing command.
                    da.InsertCommand = builder.GetInsertCommand();
                    // FirstReturnedRecord copies the first row returned by the insert command back
                    // into each DataRow. Action can therefore append a SELECT, for example of
                    // last_insert_rowid() aliased to a column name of the table, to refresh
                    // generated values.
                    da.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
                    da.InsertCommand.CommandTimeout = this.SQLiteCommandTimeOut;
                    // action receives the generated INSERT text and must return the full text to
                    // run; returning it unchanged keeps the plain insert.
                    da.InsertCommand.CommandText = action(da.InsertCommand.CommandText);
                    if (this.trans != null && da.InsertCommand != null)
                    {
                        da.InsertCommand.Transaction = this.trans;
                    }
                    result = da.Update(rows);
                }
                if (this.trans == null)
                {
                    conn.Dispose();
                }
            }
            catch
            {
                if (this.trans == null)
                {
                    conn?.Dispose();
                }
                throw;
            }
            return result;
        }

        /// <summary>
        /// 数据库连接释放
        /// </summary>
        public void Dispose()
        {
            // Every exception is swallowed, so Dispose itself never throws. After EndTransaction
            // trans is null, so only the connection, already disposed there, is disposed again.
            try
            {
                if (this.sqlconn != null)
                {
                    // A transaction that EndTransaction did not commit is rolled back, so leaving a
                    // using block on an exception keeps no partial changes.
                    if (this.trans != null && this.sqlconn.State == ConnectionState.Open)
                    {
                        this.trans.Rollback();
                        this.trans.Dispose();
                    }
                    this.sqlconn.Dispose();
                }
            }
            catch
            {
            }
        }

    }
}
