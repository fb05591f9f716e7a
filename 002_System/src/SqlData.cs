/*
 * Wraps SQL Server access for one caller, with the connection string taken from the constructor
 * or, failing that, DES-decrypted from the SqlConn app setting on each read. Outside a
 * transaction, most query and write methods open their own SqlConnection per call and release it
 * when done; GetDataReader instead leaves its connection to close with the returned reader.
 * Between StartTransaction and EndTransaction (or Dispose, which rolls back), the methods reuse
 * the instance's sqlconn and trans fields, so that order of calls matters. The WithTrans methods
 * instead open a private connection and transaction per call and delegate to the internal
 * overloads that take a SqlTransaction. Results come back as scalars, readers, case-insensitive
 * dictionaries, DataTables, DataSets or JSON-mapped models, and most failures are rethrown as a
 * new Exception whose message gets the SQL text appended when SqlDebug is "true".
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace System
{
    /// <summary>
    /// 数据访问类。
    /// </summary>
    public class SqlData : IDisposable
    {
        #region 成员变量
        /// <summary>
        /// Json.NET settings passed to DeserializeObject by GetModel&lt;T&gt;(DataRow) and both
        /// GetModelList&lt;T&gt; overloads. The default constructor adds NullValueHandling.Ignore
        /// and the connection-string constructor does not, so instances built the two ways map NULL
        /// columns differently.
        /// </summary>
        private JsonSerializerSettings jsoption;
        /// <summary>
        /// Set only by StartTransaction. While trans is set, SingleRow, Table, DataSet, BulkUpdate
        /// and the InsertWithResult overloads share it. EndTransaction and Dispose dispose it but
        /// leave the reference in place.
        /// </summary>
        private SqlConnection sqlconn;
        /// <summary>
        /// Public, and the switch most methods test. When it is non-null with a live Connection,
        /// commands go through this transaction; when it is null, each call uses a connection of
        /// its own. EndTransaction resets it to null; Dispose does not.
        /// </summary>
        public SqlTransaction trans = null;

        /// <summary>
        /// The trimmed setting is Base64-decoded, run through a DES decryptor built from the key
        /// and IV below, and read back as text. It runs on every ConnetString read that has no
        /// explicit string, so each new connection repeats the decryption.
        /// </summary>
        private static string GetConnectStr()
        {
            // DES takes exactly 8 key bytes and 8 IV bytes, so each literal must stay 8 ASCII
            // characters. A different length makes CreateDecryptor throw, which the catch below
            // turns into an empty string.
            byte[] keys = Encoding.ASCII.GetBytes("<DESKEY>"); // 8
            byte[] ivs = Encoding.ASCII.GetBytes("<DES_IV>"); // 8
            #region 内部解密
            try
            {
                // A missing SqlConn setting fails here with a NullReferenceException, and text
                // that is not Base64 fails with a FormatException; both end in the catch.
                byte[] inputByteArray = Convert.FromBase64String(ConfigurationManager.AppSettings["SqlConn"].ToString().Trim());
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                MemoryStream ms = new MemoryStream(inputByteArray);
                // Decryption is lazy: the CryptoStream decrypts only as the reader pulls bytes
                // through it, using the provider's default CBC mode and PKCS7 padding. Padding or
                // key errors are therefore raised from ReadToEnd.
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(keys, ivs), CryptoStreamMode.Read);
                StreamReader sr = new StreamReader(cs);
                // StreamReader decodes the plaintext as UTF-8 unless a byte-order mark says
                // otherwise.
                return sr.ReadToEnd();
            }
            catch
            {
                // Every failure yields an empty connection string with nothing logged. The problem
                // only appears later, when a SqlConnection built from it is opened and throws.
                return "";
            }
            #endregion
        }

        // 连接字符串
        private string _connectStr = "";
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnetString
        {
            // A string passed to the constructor is returned as is. Otherwise the setting is
            // decrypted again on this read, with nothing cached.
            get
            {
                if (!string.IsNullOrEmpty(_connectStr) && _connectStr.Length > 0)
                    return _connectStr;
                else
                    return GetConnectStr();
            }
        }

        /// <summary>
        /// 底层是否开启错误日志记录
        /// </summary>
        public static bool EnableDebug
        {
            // Re-read from configuration on each access. Only a SqlDebug value equal to "true",
            // ignoring case, turns it on; a missing key or other text such as "1" or "yes" leaves
            // it off.
            get
            {
                if (ConfigurationManager.AppSettings["SqlDebug"] == null)
                    return false;
                else
                {
                    if (ConfigurationManager.AppSettings["SqlDebug"].ToString().ToLower() == "true")
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Seconds given to every SqlCommand built here, read from configuration on each access. It
        /// falls back to 30 when the setting is absent or not an integer, so "abc" gives 30 and
        /// "120" gives 120. SqlCommand treats 0 as no limit and rejects a negative value when it is
        /// assigned.
        /// </summary>
        public int SqlCommandTimeOut
        {
            get
            {
                // 判断是否有配置
                if (ConfigurationManager.AppSettings["SqlCommandTimeOut"] == null)
                    return 30;
                // 有配置则判断是否为有效的数字
                int result;
                if (int.TryParse(ConfigurationManager.AppSettings["SqlCommandTimeOut"].ToString(), out result))
                    return result;
                // 否则返回默认30
                return 30;
            }
        }

        #endregion

        #region 构造函数实现
        /// <summary>
        /// 构造默认连接，从配置文件里面读取加密的SqlConn配置进行连接
        /// </summary>
        public SqlData()
        {
            // Leaving _connectStr empty makes ConnetString decrypt the configured SqlConn value.
            // During deserialization, NullValueHandling.Ignore skips a JSON null from a NULL
            // column, so the model property keeps its initial value instead of receiving null.
            jsoption = new JsonSerializerSettings();
            jsoption.ReferenceLoopHandling = ReferenceLoopHandling.Serialize;
            jsoption.NullValueHandling = NullValueHandling.Ignore;

        }
        /// <summary>
        /// 自定义连接字符串构造连接。例如：new SqlData("Server=.;Database=demo;User ID=sa");
        /// </summary>
        /// <param name="connectString"></param>
        public SqlData(string connectString)
        {
            // An explicit string bypasses configuration entirely. NullValueHandling stays at its
            // default here, so a NULL column is assigned as null. Json.NET then throws when the
            // target property is a non-nullable value type such as int.
            this._connectStr = connectString;
            jsoption = new JsonSerializerSettings();
            jsoption.ReferenceLoopHandling = ReferenceLoopHandling.Serialize;
        }
        #endregion

        #region 各种方法

        #region 开始事务
        /// <summary>
        /// Opens the connection this instance uses for every later call until EndTransaction
        /// commits and closes it, or Dispose rolls back and closes it.
        /// </summary>
        public SqlTransaction StartTransaction()
        {
            // SQL Server requires every command on this connection to carry this transaction until
            // it ends. That is why the methods below set the command's Transaction whenever trans
            // is set.
            this.sqlconn = new SqlConnection(ConnetString);
            sqlconn.Open();
            trans = sqlconn.BeginTransaction();
            return this.trans;
        }
        /// <summary>
        /// Commits and closes the transaction started by StartTransaction; without one, or after a
        /// commit or rollback (trans.Connection is null), nothing is committed. Later calls run
        /// on connections of their own again.
        /// </summary>
        public void EndTransaction()
        {
            // SqlTransaction.Connection becomes null once the transaction is committed or rolled
            // back, so this test skips a finished transaction. In that case sqlconn is not
            // disposed here either.
            if (trans != null && trans.Connection != null)
            {
                // A commit is attempted only on an open connection; a closed one is still disposed
                // below without committing.
                if (trans != null && sqlconn.State == ConnectionState.Open)
                {
                    trans.Commit();
                    trans.Dispose();
                }
                sqlconn.Dispose();
            }
            // Clearing trans sends every later call back to per-call connections. sqlconn keeps
            // pointing at the disposed connection, which nothing reads while trans is null apart
            // from Dispose disposing it again.
            trans = null;
        }

        #endregion

        #region GetDataReader
        /// <summary>
        /// 执行查询,返回SqlDataReader
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader GetDataReader(string sql)
        {
            // There are two layers of handling. The inner catch releases a connection this call
            // opened and rethrows; the outer catch replaces the exception with a plain Exception
            // carrying only the message, plus the SQL when EnableDebug is on.
            try
            {
                SqlConnection SqlConn = null;
                try
                {
                    // Inside a live transaction, the transaction's already-open connection is
                    // reused; otherwise a fresh connection is opened for this reader alone.
                    if (trans != null && trans.Connection != null)
                    {
                        SqlConn = trans.Connection;
                    }
                    else
                    {
                        SqlConn = new SqlConnection(ConnetString);
                        SqlConn.Open();
                    }

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = SqlCommandTimeOut;
                        cmd.Connection = SqlConn;
                        cmd.CommandText = sql;
                        if (trans != null)
                            cmd.Transaction = trans;

                        // With no transaction, CommandBehavior.CloseConnection ties the
                        // connection's lifetime to the reader, so the caller must close or dispose
                        // the reader to release it. Disposing the command when its using block
                        // ends does not close the reader. In a transaction, the shared connection
                        // stays open, and no other command can run on it while the reader is open
                        // unless MultipleActiveResultSets is enabled.
                        return cmd.ExecuteReader(trans == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                    }
                }
                catch
                {
                    // Only a connection opened by this call is disposed; the transaction's
                    // connection must survive for the later commit or rollback.
                    if (trans == null && SqlConn != null)
                    {
                        SqlConn.Dispose();
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (EnableDebug)
                    throw new Exception(ex.Message + sql);
                else
                    throw new Exception(ex.Message);
            }
        }
        #endregion

        #region GetSingle
        /// <summary>
        /// 常规获取单值的函数
        /// <para>注意判断DBNull</para>
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns></returns>
        public object GetSingle(string sql)
        {
            // Connections are chosen as in GetDataReader, but the scalar is read fully before
            // returning, so the finally block can dispose a call-owned connection. ExecuteScalar
            // yields null when the query returns no rows, and DBNull.Value when the first column
            // of the first row is NULL.
            try
            {
                SqlConnection SqlConn = null;
                try
                {
                    if (trans != null && trans.Connection != null)
                    {
                        SqlConn = trans.Connection;
                    }
                    else
                    {
                        SqlConn = new SqlConnection(ConnetString);
                        SqlConn.Open();
                    }

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = SqlCommandTimeOut;
                        cmd.Connection = SqlConn;
                        cmd.CommandText = sql;
                        if (trans != null)
                            cmd.Transaction = trans;
                        return cmd.ExecuteScalar();
                    }
                }
                finally
                {
                    // A per-call connection is disposed; a transaction's connection is left for
                    // EndTransaction or Dispose.
                    if (trans == null)
                    {
                        SqlConn?.Dispose();
                    }
                }

            }
            catch (Exception er)
            {
                if (EnableDebug)
                {
                    // In debug mode, the full exception text with its stack trace is appended to
                    // err.bin in the application's base directory before rethrowing. Entries are
                    // written back to back with no separator or timestamp.
                    System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "\\err.bin", er.ToString());
                    throw new Exception(er.Message + sql);
                }
                else
                    throw new Exception(er.Message);
            }
        }
        /// <summary>
        /// 带事务的方式获取单值
        /// </summary>
        /// <param name="sql">语句</param>
        /// <returns></returns>
        public object GetSingleWithTrans(string sql)
        {
            // Runs the query inside a private connection and transaction unrelated to the
            // instance's trans, committing after a successful read and rolling back after a
            // failure. In debug mode, errors carry the SQL twice: the internal GetSingle appended
            // it once, and the outer catch appends it again, so a failure "X" becomes "X" followed
            // by the SQL twice.
            try
            {
                using (SqlConnection sc = new SqlConnection(ConnetString))
                {
                    sc.Open();
                    using (SqlTransaction tran = sc.BeginTransaction())
                    {
                        try
                        {
                            // The private tran is open on sc, so the internal overload runs the
                            // command rather than returning its null for an unusable transaction.
                            object objSqlResult = GetSingle(sql, tran);
                            tran.Commit();
                            return objSqlResult;
                        }
                        catch
                        {
                            // The rollback happens before the error leaves the using blocks, whose
                            // disposal would otherwise end the transaction.
                            tran.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception er)
            {
                if (EnableDebug)
                {
                    System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "\\err.bin", er.ToString());
                    throw new Exception(er.Message + sql);
                }
                else
                    throw new Exception(er.Message);
            }
        }
        /// <summary>
        /// The parameter shadows the trans field, so only the passed transaction is used. A
        /// transaction that is null, finished or on a closed connection returns null without
        /// running anything, and a caller cannot tell that apart from a query that returned no
        /// rows.
        /// </summary>
        internal object GetSingle(string sql, SqlTransaction trans)
        {
            try
            {
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                    return (null);

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandTimeout = SqlCommandTimeOut;
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    cmd.CommandText = sql;
                    return (cmd.ExecuteScalar());
                }
            }
            catch (Exception er)
            {
                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }

        #endregion

        #region NonQuery
        /// <summary>
        /// 常规执行SQL语句
        /// </summary>
        /// <param name="sql">语句</param>
        public void NonQuery(string sql)
        {
            // Executes a statement and discards the affected-row count. The same live-transaction
            // test picks the connection, sets the command's Transaction, and decides in finally
            // whether this call owns and disposes the connection, so all three decisions agree.
            SqlConnection SqlConn = null;
            try
            {
                if (trans != null && trans.Connection != null)
                {
                    SqlConn = trans.Connection;
                }
                else
                {
                    SqlConn = new SqlConnection(ConnetString);
                    SqlConn.Open();
                }
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = SqlConn;
                    cmd.CommandTimeout = SqlCommandTimeOut;
                    cmd.CommandText = sql;
                    cmd.Transaction = trans != null && trans.Connection != null ? trans : null;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception er)
            {
                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
            finally
            {
                if (trans == null || trans.Connection == null)
                {
                    SqlConn?.Dispose();
                }
            }
        }
        /// <summary>
        /// 带事务执行单条语句
        /// </summary>
        /// <param name="sql"></param>
        public void NonQueryWithTrans(string sql)
        {
            // Runs one statement in a private transaction that is committed on success. A failure
            // is rolled back and rethrown as ApplicationException, not Exception. In debug mode
            // its message carries the SQL twice, because the internal NonQuery already appended it
            // once.
            using (SqlConnection sc = new SqlConnection(ConnetString))
            {
                sc.Open();
                using (SqlTransaction tran = sc.BeginTransaction())
                {
                    try
                    {
                        this.NonQuery(sql, tran);
                        tran.Commit();
                    }
                    catch (Exception er)
                    {
                        tran.Rollback();

                        if (EnableDebug)
                            throw new ApplicationException(er.Message + sql);
                        else
                            throw new ApplicationException(er.Message);
                    }
                }
            }

        }
        /// <summary>
        /// Returns silently when the transaction cannot be used, so the statement is skipped with
        /// no error. Callers passing their own transaction must keep it open.
        /// </summary>
        internal void NonQuery(string sql, SqlTransaction trans)
        {
            try
            {
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                    return;
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = trans.Connection;
                    cmd.CommandTimeout = SqlCommandTimeOut;
                    cmd.Transaction = trans;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception er)
            {
                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }

        #endregion

        #region Single Row
        /// <summary>
        /// 通过SqlDataReader读取数据
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns></returns>
        public Dictionary<string, object> SingleRow(string sql)
        {
            // Reads only the first row of the first result set into a case-insensitive dictionary,
            // returning null when there is no row. Inside a live transaction it uses sqlconn,
            // which StartTransaction opened for trans. Otherwise it creates a new connection,
            // opened here because ExecuteReader requires an open one.
            SqlConnection SqlConn = null;
            try
            {
                if (trans == null || trans.Connection == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }
                if (SqlConn.State != ConnectionState.Open)
                {
                    SqlConn.Open();
                }
                // OrdinalIgnoreCase keys let callers read row["ID"] or row["id"] alike. Columns
                // differing only in case therefore collide, and the first one wins below.
                Dictionary<string, object> res = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = SqlConn;
                    cmd.CommandText = sql;
                    cmd.CommandTimeout = SqlCommandTimeOut;
                    if (trans != null) cmd.Transaction = trans;

                    using (SqlDataReader sdr = cmd.ExecuteReader())
                    {
                        if (sdr == null || !sdr.HasRows)
                        {
                            return null;
                        }
                        // Read positions on the first row; any later rows in the result are never
                        // read.
                        if (!sdr.Read())
                        {
                            return null;
                        }
                        for (int i = 0; i < sdr.FieldCount; i++)
                        {
                            string colName = sdr.GetName(i);
                            // With duplicate column names, as in SELECT a.id, b.id, only the first
                            // column's value is kept.
                            if (!res.ContainsKey(colName))
                            {
                                // ClearNull replaces NULL with a type default, so a NULL nvarchar
                                // arrives as "" and a NULL int as 0 rather than null.
                                res.Add(colName, ClearNull(sdr, i));
                            }
                        }
                        sdr.Close();
                    }
                }

                // A call-owned connection is disposed; the transaction's connection is left open.
                if (trans == null)
                {
                    SqlConn.Dispose();
                }

                return res;
            }
            catch (Exception ex)
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }

                if (EnableDebug)
                    throw new Exception(ex.Message + sql);
                else
                    throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Reads the first row inside a private transaction and commits it. Unlike SingleRow, a
        /// query with no row gives an empty dictionary rather than null, because the internal
        /// overload returns its empty res. In debug mode, failure messages carry the SQL twice.
        /// </summary>
        public Dictionary<string, object> SingleRowWithTrans(string sql)
        {
            using (SqlConnection sc = new SqlConnection(ConnetString))
            {
                sc.Open();
                using (SqlTransaction tran = sc.BeginTransaction())
                {
                    try
                    {
                        Dictionary<string, object> objSqlResult = SingleRow(sql, tran);
                        tran.Commit();
                        return objSqlResult;
                    }
                    catch (Exception er)
                    {
                        tran.Rollback();
                        if (EnableDebug)
                            throw new Exception(er.Message + sql);
                        else
                            throw new Exception(er.Message);
                    }
                }
            }
        }
        /// <summary>
        /// 返回单行表
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        internal Dictionary<string, object> SingleRow(string sql, SqlTransaction trans)
        {
            // Returns null when the transaction is unusable, but an empty dictionary when the
            // query simply has no row, so the two cases can be told apart. NULL values go through
            // ClearNull as in the public overload.
            try
            {
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                {
                    return null;
                }
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = trans.Connection;
                    cmd.CommandTimeout = SqlCommandTimeOut;
                    cmd.Transaction = trans;
                    cmd.CommandText = sql;
                    Dictionary<string, object> res = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                    using (SqlDataReader sdr = cmd.ExecuteReader())
                    {
                        if (sdr == null || !sdr.HasRows)
                        {
                            return res;
                        }
                        if (!sdr.Read())
                        {
                            return res;
                        }
                        for (int i = 0; i < sdr.FieldCount; i++)
                        {
                            string colName = sdr.GetName(i);
                            if (!res.ContainsKey(colName))
                                res.Add(colName, ClearNull(sdr, i));
                        }
                        return res;
                    }
                }
            }
            catch (Exception er)
            {
                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }

        /// <summary>
        /// Turns a DBNull column into a default chosen by its SQL Server type name, and passes any
        /// other value through unchanged. For example, NULL in a varchar column becomes "", in a
        /// decimal column the boxed int 0 (not 0m), and in a bit column false; in datetime or
        /// uniqueidentifier it stays null. Code that unboxes with (decimal)value must allow for the
        /// int.
        /// </summary>
        private object ClearNull(System.Data.Common.DbDataReader sdr, int colIndex)
        {
            var objValue = sdr.GetValue(colIndex);
            // Non-null values are returned as read, in their provider CLR type.
            if (objValue != DBNull.Value)
                return sdr.GetValue(colIndex);

            //字符串类型，赋值空字符串
            switch (sdr.GetDataTypeName(colIndex).ToLower())
            {
                case "varchar":
                case "nvarchar":
                case "text":
                case "ntext":
                case "char":
                case "nchar":
                    return "";
                //这些字段如出现NULL，容易出现数字转换异常！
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
                    // Every numeric type yields a boxed Int32 zero, whatever the column's own CLR
                    // type is, such as long for bigint or decimal for money.
                    return 0;
                //这些字段如出现NULL，容易出现bool转换异常！
                case "bit":
                    return false;
            }

            //其他返回NULL
            return null;
        }
        #endregion

        #region Multi Rows
        /// <summary>
        /// 获取多行的数据列表
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns></returns>
        public List<Dictionary<string, object>> GetMultiRow(string sql)
        {
            // Loads all rows with Table and converts each to a dictionary; a query with no rows
            // gives an empty list. NULL columns become null here, unlike SingleRow, which
            // substitutes "" or 0.
            List<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
            DataTable dt = Table(sql);
            if (dt != null)
                res = TableToDicList(dt);
            return res;
        }
        /// <summary>
        /// 获取多行的数据列表(分页)
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="startIndex"></param>
        /// <param name="resaultCount"></param>
        /// <param name="totalCount"></param>
        /// <returns></returns>
        public List<Dictionary<string, object>> GetMultiRow(string sql, int startIndex, int resaultCount, out int totalCount)
        {
            // The paging arguments go straight to the Table overload. startIndex is the zero-based
            // position of the first row kept and resaultCount the most rows kept. totalCount is
            // the number of rows loaded into this page, as Fill reports it, not the size of the
            // whole result.
            List<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
            DataTable dt = Table(sql, startIndex, resaultCount, out totalCount);
            if (dt != null)
                res = TableToDicList(dt);
            return res;
        }
        /// <summary>
        /// 获取多行数据列表,主键为Key.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="primaryKey"></param>
        /// <returns></returns>
        public Dictionary<string, Dictionary<string, object>> GetMultiRowWithPK(string sql, string primaryKey)
        {
            // Indexes the rows of GetMultiRow by the string form of the primaryKey column, with
            // column and key lookups ignoring case. Rows lacking that column are skipped. A NULL
            // key value is null in the row and ToString throws on it, and a repeated value makes
            // Add throw, so the column must be unique and non-null. Example: ids 7 and 9 give the
            // keys "7" and "9".
            var res = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            List<Dictionary<string, object>> rows = GetMultiRow(sql);
            if (rows == null || rows.Count == 0) return res;
            foreach (var row in rows)
            {
                if (row.ContainsKey(primaryKey))
                    res.Add(row[primaryKey].ToString(), row);
            }
            return res;
        }
        #endregion

        #region Dictionary<string, object> List<Dictionary<string, object>> 和 Table 之间转换
        /// <summary>
        /// 将Table中的指定行转换为Dictionary<string, Object>
        /// </summary>
        /// <param name="dataRow"></param>
        /// <returns></returns>
        public static Dictionary<string, object> RowToDic(DataRow dataRow)
        {
            // A null row, or one with no Table, yields an empty dictionary. Otherwise each column
            // of the owning table becomes one case-insensitive key, with DBNull mapped to null.
            Dictionary<string, object> kv = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (dataRow == null || dataRow.Table == null)
            {
                return kv;
            }
            foreach (DataColumn col in dataRow.Table.Columns)
            {
                kv.Add(col.ColumnName, dataRow[col.ColumnName] == DBNull.Value ? null : dataRow[col.ColumnName]);
            }
            return kv;
        }
        /// <summary>
        /// 将Table转换为List<Dictionary<string, Object>>
        /// </summary>
        /// <param name="srcTable"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> TableToDicList(DataTable srcTable)
        {
            // A null table gives an empty list; otherwise there is one dictionary per row, in row
            // order.
            List<Dictionary<string, object>> kv = new List<Dictionary<string, object>>();
            if (srcTable == null)
            {
                return kv;
            }
            foreach (DataRow row in srcTable.Rows)
            {
                kv.Add(RowToDic(row));
            }
            return kv;
        }
        /// <summary>
        /// Converts the given rows in order. A null or empty array, or a first row with no table,
        /// returns an empty list. Only the first row's Table is checked, and each row is converted
        /// against its own table's columns.
        /// </summary>
        public static List<Dictionary<string, object>> TableToDicList(DataRow[] srcRows)
        {
            List<Dictionary<string, object>> kv = new List<Dictionary<string, object>>();
            if (srcRows == null || srcRows.Length == 0 || srcRows[0].Table == null)
            {
                return kv;
            }
            foreach (DataRow row in srcRows)
            {
                kv.Add(RowToDic(row));
            }
            return kv;
        }
        #endregion

        #region Table SQL
        /// <summary>
        /// 常规表
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns></returns>
        public DataTable Table(string sql)
        {
            // Fills a DataTable from the first result set. SqlDataAdapter.Fill opens a closed
            // connection and closes it again afterwards, so no Open call is needed; the
            // transaction's sqlconn is already open and is left open.
            SqlConnection SqlConn = null;
            try
            {
                // sqlconn is reused only while trans is set and a connection exists; in every
                // other case a new, unopened connection is created.
                if (trans == null || sqlconn == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }
                DataTable dt = new DataTable();
                using (SqlDataAdapter sda = new SqlDataAdapter(sql, SqlConn))
                {
                    // Every command on a transaction-bound connection must carry that transaction,
                    // so the select gets trans when it is live and null otherwise.
                    if (sda.SelectCommand != null)
                        sda.SelectCommand.Transaction = trans != null && trans.Connection != null ? trans : null;
                    if (sda.UpdateCommand != null)
                        sda.UpdateCommand.Transaction = trans != null && trans.Connection != null ? trans : null;
                    if (sda.DeleteCommand != null)
                        sda.DeleteCommand.Transaction = trans != null && trans.Connection != null ? trans : null;
                    if (sda.InsertCommand != null)
                        sda.InsertCommand.Transaction = trans != null && trans.Connection != null ? trans : null;
                    sda.Fill(dt);
                }
                if (trans == null)
                {
                    SqlConn.Dispose();
                }
                return dt;
            }
            catch (Exception er)
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }

                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }
        /// <summary>
        /// 常规表 分页
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="startIndex"></param>
        /// <param name="resaultCount"></param>
        /// <param name="totalCount"></param>
        /// <returns></returns>
        public DataTable Table(string sql, int startIndex, int resaultCount, out int totalCount)
        {
            // Loads one page of the query into a DataTable. Fill with a start record still reads
            // the rows before startIndex from the server and skips them on the client. Example:
            // startIndex 20 and resaultCount 10 on a 25-row result keep rows 20 to 24, and
            // totalCount is 5. A resaultCount of 0 keeps every row from startIndex on.
            SqlConnection SqlConn = null;
            try
            {
                if (trans == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }
                DataTable dt = new DataTable();
                using (SqlDataAdapter sda = new SqlDataAdapter(sql, SqlConn))
                {
                    if (trans != null)
                        sda.SelectCommand.Transaction = trans;

                    totalCount = sda.Fill(startIndex, resaultCount, new DataTable[] { dt });
                }
                if (trans == null)
                {
                    SqlConn.Dispose();
                }
                return dt;
            }
            catch (Exception er)
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }
                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }
        /// <summary>
        /// 常规表 分页
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="startIndex"></param>
        /// <param name="resaultCount"></param>
        /// <returns></returns>
        public DataTable Table(string sql, int startIndex, int resaultCount)
        {
            // Discards the page count for callers that only need the rows.
            int iTotal;
            return Table(sql, startIndex, resaultCount, out iTotal);
        }
        /// <summary>
        /// 带事务的表查询。
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        internal DataTable Table(string sql, SqlTransaction trans)
        {
            // Fills from the transaction's connection with every command bound to trans; an
            // unusable transaction returns null instead of a table.
            try
            {
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                    return null;
                DataTable dt = new DataTable();
                using (SqlDataAdapter sda = new SqlDataAdapter(sql, trans.Connection))
                {
                    sda.SelectCommand.Transaction = trans;
                    if (sda.UpdateCommand != null)
                        sda.UpdateCommand.Transaction = trans;
                    if (sda.DeleteCommand != null)
                        sda.DeleteCommand.Transaction = trans;
                    if (sda.InsertCommand != null)
                        sda.InsertCommand.Transaction = trans;
                    sda.Fill(dt);
                }
                return dt;
            }
            catch (Exception er)
            {
                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }
        #endregion

        #region DataSet
        /// <summary>
        /// 常规数据集 
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns></returns>
        public DataSet DataSet(string sql)
        {
            // Works like Table but fills a DataSet, so a batch with several SELECTs yields one
            // DataTable per result set, named Table, Table1, Table2 and so on, in order.
            SqlConnection SqlConn = null;
            try
            {
                if (trans == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }
                DataSet ds = new DataSet();
                using (SqlDataAdapter sda = new SqlDataAdapter(sql, SqlConn))
                {
                    if (trans != null)
                    {
                        if (sda.SelectCommand != null)
                            sda.SelectCommand.Transaction = trans;
                        if (sda.UpdateCommand != null)
                            sda.UpdateCommand.Transaction = trans;
                        if (sda.DeleteCommand != null)
                            sda.DeleteCommand.Transaction = trans;
                        if (sda.InsertCommand != null)
                            sda.InsertCommand.Transaction = trans;
                    }
                    sda.Fill(ds);
                }
                if (trans == null)
                {
                    SqlConn.Dispose();
                }
                return ds;
            }
            catch (Exception er)
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }

                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }
        /// <summary>
        /// 带事务的数据集。
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        internal DataSet DataSet(string sql, SqlTransaction trans)
        {
            // Returns null for an unusable transaction; otherwise it fills every result set over
            // the transaction's own connection.
            try
            {
                if (trans == null || trans.Connection == null || trans.Connection.State != ConnectionState.Open)
                    return null;
                DataSet ds = new DataSet();
                using (SqlDataAdapter sda = new SqlDataAdapter(sql, trans.Connection))
                {
                    sda.SelectCommand.Transaction = trans;
                    if (sda.UpdateCommand != null)
                        sda.UpdateCommand.Transaction = trans;
                    if (sda.DeleteCommand != null)
                        sda.DeleteCommand.Transaction = trans;
                    if (sda.InsertCommand != null)
                        sda.InsertCommand.Transaction = trans;
                    sda.Fill(ds);
                }
                return ds;
            }
            catch (Exception er)
            {
                if (EnableDebug)
                    throw new Exception(er.Message + sql);
                else
                    throw new Exception(er.Message);
            }
        }
        #endregion

        #region 自定义实体
        /// <summary>
        /// 根据DataRow对象生成实例
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="dataRow">DataRow对象</param>
        /// <returns>泛型</returns>
        public T GetModel<T>(System.Data.DataRow dataRow)
        {
            // Maps one row onto T by serializing a column-name dictionary to JSON and
            // deserializing it with jsoption. Json.NET matches JSON names to T's members ignoring
            // case and, by default, ignores columns with no matching member. A null row returns
            // default(T).
            if (dataRow == null)
                return default(T);

            Dictionary<string, object> dic = new Dictionary<string, object>();
            foreach (DataColumn col in dataRow.Table.Columns)
            {
                // NULL columns become JSON null, which jsoption then either skips or assigns,
                // depending on the constructor used.
                if (dataRow[col.ColumnName] == DBNull.Value)
                {
                    dic.Add(col.ColumnName, null);
                }
                else
                {
                    dic.Add(col.ColumnName, dataRow[col.ColumnName]);
                }
            }
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(dic), jsoption);
        }
        /// <summary>
        /// 根据泛型T和DataTable对象生成实体集
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="dataTable">DataTable对象</param>
        /// <returns>泛型</returns>
        public T GetModelList<T>(System.Data.DataTable dataTable)
        {
            // T is the collection type itself, such as List<Company>, because the rows are
            // serialized as one JSON array. A null or empty table returns default(T), which for a
            // list type is null rather than an empty list.
            if (dataTable == null || dataTable.Rows.Count == 0)
                return default(T);

            List<Dictionary<string, object>> dics = new List<Dictionary<string, object>>();
            foreach (DataRow row in dataTable.Rows)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                foreach (DataColumn col in dataTable.Columns)
                {
                    if (row[col.ColumnName] == DBNull.Value)
                    {
                        dic.Add(col.ColumnName, null);
                    }
                    else
                    {
                        dic.Add(col.ColumnName, row[col.ColumnName]);
                    }
                }
                dics.Add(dic);
            }
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(dics), jsoption);
        }
        /// <summary>
        /// 根据泛型T和SQL语句生成实体集
        /// <para>例如：GetModelList&lt;Model.Base.Company&gt;("select top 10 * from base_company");</para>
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="sql">SQL语句</param>
        /// <returns>泛型</returns>
        public T GetModelList<T>(string sql)
        {
            // Table throws on failure, so dt is a loaded table here, and a query with no rows
            // comes back as default(T).
            DataTable dt = this.Table(sql);
            return GetModelList<T>(dt);
        }
        #endregion

        #region 批量更新 BulkUpdate

        /// <summary>
        /// 批量更新,性能最差
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="rows"></param>
        public void BulkUpdate(string tableName, DataRow[] rows)
        {
            // Saves the added, modified and deleted rows in rows to tableName through commands
            // generated by SqlCommandBuilder, one statement per row. The table needs a primary key
            // or unique column for the builder to produce UPDATE and DELETE; without one,
            // GetUpdateCommand throws. Exceptions propagate unchanged rather than being rewrapped.
            if (rows == null || rows.Length == 0)
                return;

            SqlConnection SqlConn = null;
            try
            {
                if (trans == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }
                // The top 0 query returns no data, only the column schema that the command builder
                // reads to generate its statements.
                using (SqlDataAdapter sda = new SqlDataAdapter("SELECT top 0 * FROM " + tableName, SqlConn))
                {
                    // The builder runs this select to read the schema. On a connection with an
                    // open transaction that command must carry trans, or SQL Client throws, so the
                    // transaction is set before the Get calls.
                    if (sda.SelectCommand != null)
                        sda.SelectCommand.Transaction = trans;

                    // AddWithKey brings in primary key information, which the builder needs to
                    // identify rows in its UPDATE and DELETE.
                    sda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    SqlCommandBuilder builder = new SqlCommandBuilder(sda);
                    //设计专用的SQL语句(这些语句存储于SqlDataAdapter.SelectCommand.CommandText, SqlDataAdapter.UpdateCommand.CommandText)
                    sda.UpdateCommand = builder.GetUpdateCommand();
                    sda.UpdateCommand.CommandTimeout = SqlCommandTimeOut;
                    sda.DeleteCommand = builder.GetDeleteCommand();
                    sda.DeleteCommand.CommandTimeout = SqlCommandTimeOut;
                    sda.InsertCommand = builder.GetInsertCommand();
                    sda.InsertCommand.CommandTimeout = SqlCommandTimeOut;
                    // UpdateRowSource.Both lets output parameters and a first returned record flow
                    // back into the DataRow after each insert.
                    sda.InsertCommand.UpdatedRowSource = UpdateRowSource.Both;

                    if (trans != null)
                    {
                        if (sda.UpdateCommand != null)
                            sda.UpdateCommand.Transaction = trans;
                        if (sda.DeleteCommand != null)
                            sda.DeleteCommand.Transaction = trans;
                        if (sda.InsertCommand != null)
                            sda.InsertCommand.Transaction = trans;
                    }
                    // Update dispatches each row by RowState: Added runs the INSERT, Modified the
                    // UPDATE and Deleted the DELETE, while Unchanged rows are skipped. Successful
                    // rows are accepted afterwards. If an UPDATE or DELETE affects no rows, the
                    // adapter throws DBConcurrencyException.
                    sda.Update(rows);
                }
                if (trans == null)
                {
                    SqlConn.Dispose();
                }
            }
            catch (Exception)
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }
                throw;
            }

        }


        /// <summary>
        /// 用方法BulkCopy插入(测试:8000行用了250s)
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="rows"></param>
        public void BulkInsert(string tableName, DataRow[] rows)
        {
            // Copies new rows with SqlBulkCopy. The rows argument only supplies the table: every
            // row of rows[0].Table in the Added state is sent. Passing 2 of a table's 5 added rows
            // therefore still copies all 5, and rows from another table are ignored.
            if (rows == null || rows.Length == 0)
                return;

            // An empty filter and sort with DataViewRowState.Added return the table's added rows.
            DataRow[] dataRows = rows[0].Table.Select("", "", DataViewRowState.Added);

            // Without a transaction, the bulk copy opens its own connection from the string and
            // takes a table lock for the copy; with one, it joins trans on the shared connection.
            if (trans == null)
                BulkInsert(tableName, dataRows, new SqlBulkCopy(ConnetString, SqlBulkCopyOptions.TableLock));
            else
                BulkInsert(tableName, dataRows, trans);
        }
        /// <summary>
        /// 批量插入
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="rows"></param>
        /// <param name="sqlBulkCopyObj"></param>
        private void BulkInsert(string tableName, DataRow[] rows, SqlBulkCopy sqlBulkCopyObj)
        {
            // Batches hold at most 1000 rows, so 2500 rows go in batches of 1000, 1000 and 500.
            // The 60-second timeout is fixed and does not follow SqlCommandTimeOut. With no
            // ColumnMappings, source columns map to destination columns by position, so the
            // DataTable's column order must match the table's. tableName is placed under the dbo
            // schema, so it must be given without one.
            try
            {
                if (rows == null || rows.Length == 0)
                    return;
                sqlBulkCopyObj.BatchSize = (rows.Length > 1000 ? 1000 : rows.Length);
                sqlBulkCopyObj.BulkCopyTimeout = 60;
                sqlBulkCopyObj.NotifyAfter = 10000;
                sqlBulkCopyObj.DestinationTableName = "dbo." + tableName;
                sqlBulkCopyObj.WriteToServer(rows);
            }
            finally
            {
                // Close releases the connection the bulk copy opened from the connection string,
                // also after a failure.
                sqlBulkCopyObj.Close();
            }
        }
        /// <summary>
        /// Uses the same settings as the overload above, but here the bulk copy runs on
        /// trans.Connection inside trans, so the copied rows commit or roll back with that
        /// transaction. A null trans falls back to a connection of the bulk copy's own.
        /// </summary>
        private void BulkInsert(string tableName, DataRow[] rows, SqlTransaction trans)
        {
            if (rows == null || rows.Length == 0)
                return;
            SqlBulkCopy sqlBulkCopyObj = null;
            try
            {
                if (trans == null)
                {
                    sqlBulkCopyObj = new SqlBulkCopy(ConnetString, SqlBulkCopyOptions.TableLock);
                }
                else
                {
                    sqlBulkCopyObj = new SqlBulkCopy(trans.Connection, SqlBulkCopyOptions.TableLock, trans);
                }
                sqlBulkCopyObj.BatchSize = (rows.Length > 1000 ? 1000 : rows.Length);
                sqlBulkCopyObj.BulkCopyTimeout = 60;
                sqlBulkCopyObj.NotifyAfter = 10000;
                sqlBulkCopyObj.DestinationTableName = "dbo." + tableName;
                sqlBulkCopyObj.WriteToServer(rows);
            }
            finally
            {
                // Close also runs when the bulk copy's constructor threw, and then has nothing to
                // close.
                sqlBulkCopyObj?.Close();
            }
        }

        #endregion

        #region 插入返回主键

        /// <summary>
        /// 单行新增返回主键
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        public int InsertWithResult(string tableName, DataRow row)
        {
            // Inserts one row through a generated INSERT and returns @@IDENTITY as an int; a null
            // row returns 0 without touching the database. The connection is opened here rather
            // than by the adapter because the identity query must run on the same, still-open
            // session that performed the insert.
            int PK = 0;
            if (row == null)
                return PK;

            SqlConnection SqlConn = null;
            try
            {
                if (trans == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }
                if (SqlConn.State != ConnectionState.Open)
                {
                    SqlConn.Open();
                }
                using (SqlDataAdapter sda = new SqlDataAdapter("SELECT top 0 * FROM " + tableName, SqlConn))
                {
                    if (sda.SelectCommand != null)
                        sda.SelectCommand.Transaction = trans;
                    sda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    sda.AcceptChangesDuringUpdate = true;
                    SqlCommandBuilder builder = new SqlCommandBuilder(sda);

                    sda.InsertCommand = builder.GetInsertCommand();
                    sda.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;

                    sda.InsertCommand.CommandTimeout = SqlCommandTimeOut;
                    if (trans != null && sda.InsertCommand != null)
                        sda.InsertCommand.Transaction = trans;
                    // An Added row is inserted, and its changes are accepted afterwards because
                    // AcceptChangesDuringUpdate is true.
                    sda.Update(new DataRow[] { row });

                    // @@IDENTITY is the last identity value created in this session on any table,
                    // including by triggers the insert fired. Convert.ToInt32 throws
                    // InvalidCastException when no identity value exists in the session, and
                    // OverflowException for values above Int32.MaxValue, such as large bigint
                    // keys.
                    using (SqlCommand identityCmd = new SqlCommand("SELECT @@IDENTITY rowid", SqlConn))
                    {
                        identityCmd.CommandTimeout = SqlCommandTimeOut;
                        identityCmd.Transaction = trans;
                        PK = Convert.ToInt32(identityCmd.ExecuteScalar());
                    }
                }
                if (trans == null)
                {
                    SqlConn.Dispose();
                }

            }
            catch (Exception)
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }
                throw;
            }
            return PK;
        }

        /// <summary>
        /// 批量插入主键返回
        /// <para>注意:会逐条生产Insert语句,如果行较多,会导致应用程序连接很长时间!</para>
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public int InsertWithResult(string tableName, DataRow[] rows)
        {
            // Returns the number of rows Update processed, not keys: 3 added rows give 3. The
            // connection is opened here and held while the rows are inserted one statement at a
            // time.
            int result = 0;
            if (rows == null || rows.Length == 0)
                return result;

            SqlConnection SqlConn = null;
            try
            {
                if (trans == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }

                if (SqlConn.State != ConnectionState.Open)
                {
                    SqlConn.Open();
                }
                using (SqlDataAdapter sda = new SqlDataAdapter("SELECT top 0 * FROM " + tableName, SqlConn))
                {
                    if (sda.SelectCommand != null)
                        sda.SelectCommand.Transaction = trans;
                    sda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    SqlCommandBuilder builder = new SqlCommandBuilder(sda);
                    //'设计专用的SQL语句(这些语句存储于SqlDataAdapter.SelectCommand.CommandText, SqlDataAdapter.UpdateCommand.CommandText)
                    sda.InsertCommand = builder.GetInsertCommand();
                    sda.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
                    sda.InsertCommand.CommandTimeout = SqlCommandTimeOut;

                    if (trans != null && sda.InsertCommand != null)
                        sda.InsertCommand.Transaction = trans;
                    // Update returns the count of rows it processed successfully.
                    result = sda.Update(rows);
                }
                if (trans == null)
                {
                    SqlConn.Dispose();
                }

            }
            catch
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }
                throw;
            }
            return result;
        }
        /// <summary>
        /// 批量插入主键返回(生成的SQL语句可以指定操作)
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="rows"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public int InsertWithResult(string tableName, DataRow[] rows, Func<string, string> action)
        {
            // Works like the overload above, except that action receives the builder's INSERT text
            // and returns the text actually run, and the adapter opens and closes the connection.
            // Because UpdatedRowSource is FirstReturnedRecord, a SELECT appended by action has its
            // record's values copied into same-named columns of each inserted DataRow; a SELECT
            // that returns the new key under one of the row's column names stores that key in the
            // row.
            int result = 0;
            if (rows == null || rows.Length == 0)
                return result;

            SqlConnection SqlConn = null;
            try
            {
                if (trans == null)
                {
                    SqlConn = new SqlConnection(ConnetString);
                }
                else
                {
                    SqlConn = sqlconn;
                }
                using (SqlDataAdapter sda = new SqlDataAdapter("SELECT top 0 * FROM " + tableName, SqlConn))
                {
                    if (sda.SelectCommand != null)
                        sda.SelectCommand.Transaction = trans;
                    sda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    SqlCommandBuilder builder = new SqlCommandBuilder(sda);
                    //'设计专用的SQL语句(这些语句存储于SqlDataAdapter.SelectCommand.CommandText, SqlDataAdapter.UpdateCommand.CommandText)
                    sda.InsertCommand = builder.GetInsertCommand();
                    sda.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
                    sda.InsertCommand.CommandTimeout = SqlCommandTimeOut;
                    // action must keep the builder's parameter names, since the generated
                    // parameters are still bound to the row's columns.
                    sda.InsertCommand.CommandText = action(sda.InsertCommand.CommandText);
                    if (trans != null && sda.InsertCommand != null)
                        sda.InsertCommand.Transaction = trans;
                    result = sda.Update(rows);
                }
                if (trans == null)
                {
                    SqlConn.Dispose();
                }
            }
            catch
            {
                if (trans == null)
                {
                    SqlConn?.Dispose();
                }
                throw;
            }
            return result;
        }
        #endregion

        #region 转换类型 Dictionary -> DataKeyValue
        /// <summary>
        /// 将Dictionary转换为DataKeyValue(不区分大小写)
        /// </summary>
        /// <param name="fromObj"></param>
        /// <returns></returns>
        public static DataKeyValue<string, object> kvToDkv(Dictionary<string, object> fromObj)
        {
            // Copies each entry into a DataKeyValue that compares keys with the current culture
            // ignoring case, unlike the OrdinalIgnoreCase dictionaries elsewhere here. A null
            // source gives an empty result.
            DataKeyValue<string, object> toObj = new DataKeyValue<string, object>(StringComparer.CurrentCultureIgnoreCase);
            if (fromObj != null)
            {
                foreach (string key in fromObj.Keys)
                {
                    toObj.Add(key, fromObj[key]);
                }
            }
            return toObj;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Rolls back a transaction that EndTransaction did not commit before closing; every
        /// exception is swallowed.
        /// </summary>
        public void Dispose()
        {
            // After EndTransaction, trans is null, so the already-disposed sqlconn is only
            // disposed again; without StartTransaction, nothing happens. A rollback on a
            // transaction that has already finished throws, and the empty catch absorbs it.
            try
            {
                if (sqlconn != null)
                {
                    // Rollback is attempted only on an open connection.
                    if (trans != null && sqlconn.State == ConnectionState.Open)
                    {
                        trans.Rollback();
                        trans.Dispose();
                    }
                    sqlconn.Dispose();
                }
            }
            catch
            {
            }
        }
        #endregion

        #region GetModel

        /// <summary>
        /// Reads the first row with SingleRow and maps it onto T through a JSON round trip. Because
        /// SingleRow applies ClearNull, NULL strings arrive as "" and NULL numbers as 0. jsoption
        /// is not passed, so Json.NET defaults apply. When there is no row, SingleRow returns null,
        /// which serializes to "null" and deserializes to default(T).
        /// </summary>
        public T GetModel<T>(string sql)
        {
            object objModel = SingleRow(sql);

            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(objModel));
        }
        #endregion

        #endregion
    }//END CLASS
}//END NAMESPACE
