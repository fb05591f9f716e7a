/*
 * Builds codes by filling ${field} or ${field,n} placeholders in a template with values from a
 * data row, and can write the result into a table column. The instance methods take their template
 * and target field from a JSON settings file under the application base directory, which the
 * constructor and GetConfigInfo cache in the config field. SetCustomCode reads the source row,
 * builds the code and updates the target row. The static GenCode instead reads its rule from the
 * T_SYS_CutomCode table, runs the rule's query for one row, and returns either that row's single
 * value or the filled template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace System
{
    /// <summary>
    /// 自定义编码
    /// </summary>
    public class CustomCode
    {
        /// <summary>
        /// Every query the instance methods run goes through this; the constructor replaces it with
        /// the caller's connection when one is given.
        /// </summary>
        private SqlData _sqlsvr = new SqlData();
        private string cfgPath = String.Concat(AppDomain.CurrentDomain.BaseDirectory, @"BaseConfig\CustomCode.db");
        /// <summary>
        /// Holds the settings read from cfgPath. The keys read here are customCodeRule, the
        /// template, and tagfield, the column that receives the code.
        /// </summary>
        private Dictionary<string, string> config = new Dictionary<string, string>();

        public CustomCode(SqlData sqlsvr)
        {
            if (sqlsvr != null)
            {
                _sqlsvr = sqlsvr;
            }
            // A missing settings file is not an error at construction. The empty dictionary makes
            // GetCustomCode return an empty string until settings exist.
            if (!File.Exists(cfgPath))
            {
                config = new Dictionary<string, string>();
                return;
            }
            config = GetConfigInfo();
        }

        /// <summary>
        /// 保存自定义编码设置
        /// </summary>
        public void SetConfigInfo(Dictionary<string, string> config)
        {
            if (!Directory.Exists(Path.GetDirectoryName(cfgPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            }
            // Only the file is written here. The config field keeps its old contents until
            // GetConfigInfo is called again.
            File.WriteAllText(cfgPath, Newtonsoft.Json.JsonConvert.SerializeObject(config), Encoding.UTF8);
        }

        /// <summary>
        /// 获取自定义编码设置
        /// </summary>
        public Dictionary<string, string> GetConfigInfo()
        {
            if (!File.Exists(cfgPath))
            {
                throw new ApplicationException("请先配置自定编码规则！");
            }
            string cfgInfo = File.ReadAllText(cfgPath, Encoding.UTF8);
            // The loaded settings replace the cached field as well as being returned, so later
            // calls on this instance use them.
            config = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(cfgInfo);
            return config;
        }

        /// <summary>
        /// 根据编码规则获取编码
        /// </summary>
        /// <param name="dataSource">数据源</param>
        public string GetCustomCode(Dictionary<string, object> dataSource)
        {
            string code = "";
            if (config != null && config.ContainsKey("customCodeRule"))
            {
                string customCodeRule = config["customCodeRule"];
                code = customCodeRule;
                // Splitting on both markers yields the placeholder bodies and the literal text
                // between them. A literal piece such as "A-" changes nothing, because "${A-}" does
                // not occur in the code. Example: rule "A-${Dept}-${Seq,4}" with Dept "HR" and Seq
                // 12345 gives "A-HR-2345".
                string[] customCodeFormat = customCodeRule.Split(new string[] { "${", "}" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var sub in customCodeFormat)
                {
                    string[] codeInfo = sub.Split(',');
                    // A field that is absent, null or DBNull removes its placeholder and leaves
                    // the surrounding literal text in place.
                    if (!dataSource.ContainsKey(codeInfo[0]) || dataSource[codeInfo[0]] == null || dataSource[codeInfo[0]] == DBNull.Value)
                    {
                        code = code.Replace("${" + sub + "}", "");
                    }
                    else if (codeInfo.Length > 1)
                    {
                        string relCode = dataSource[codeInfo[0]].ToString();
                        // The part after the comma must be an integer, or Convert.ToInt32 throws.
                        // That many trailing characters of the value are kept.
                        int codeLength = Convert.ToInt32(codeInfo[1]);
                        // A value shorter than the length asked for is taken whole.
                        code = code.Replace("${" + sub + "}", relCode.Substring(Math.Max(0, relCode.Length - codeLength)));
                    }
                    else
                    {
                        code = code.Replace("${" + sub + "}", dataSource[codeInfo[0]].ToString());
                    }
                }
            }
            return code;
        }

        /// <summary>
        /// 根据编码规则获取编码
        /// </summary>
        /// <param name="SQL_DataSource">数据源查询语句</param>
        public string GetCustomCode(string SQL_DataSource)
        {
            // The query's first row supplies the columns named in the template.
            Dictionary<string, object> dataSource = _sqlsvr.SingleRow(SQL_DataSource);
            return GetCustomCode(dataSource);
        }

        /// <summary>
        /// 设置自定义编码
        /// </summary>
        public void SetCustomCode(int rowId, string tagTableName, string SQL_DataSource)
        {
            // Without a saved coding rule this asks for one to be configured first.
            if (!config.ContainsKey("tagfield"))
            {
                // Reloads the settings into config, and throws when the settings file does not
                // exist.
                GetConfigInfo();
            }
            //值源表中没有指定的字段
            object obj = _sqlsvr.GetSingle(@"SELECT 1 FROM SYS.all_columns A INNER JOIN SYS.tables B ON A.object_id=B.object_id
WHERE B.name='" + (tagTableName ?? "").Replace("'", "''") + "' AND A.name='" + (config["tagfield"] ?? "").Replace("'", "''") + "'");
            // The catalog query returns a row only when the target table has a column named by
            // tagfield. Otherwise nothing is updated and no error is raised.
            if (obj != null)
            {
                // Quotes in the generated code are doubled so that it fits inside the SQL string
                // literal. rowId is matched against the table's ID column.
                string UpdateSQL = String.Format("UPDATE {0} SET {1} ='{2}' where ID={3}", tagTableName, config["tagfield"], (GetCustomCode(SQL_DataSource) ?? "").Replace("'", "''"), rowId);
                _sqlsvr.NonQuery(UpdateSQL);
            }
        }

        /// <summary>
        /// 生成指定编码
        /// </summary>
        public static object GenCode(string ruleId, int tagRowId, SqlData sqlsvr = null)
        {
            // A new SqlData is used when the caller passes none.
            SqlData _sqlsvr = sqlsvr == null ? new SqlData() : sqlsvr;
            //读取生成规则
            var rule = _sqlsvr.SingleRow("SELECT * FROM T_SYS_CutomCode WHERE ruleId='" + ruleId.Trim().Replace("'", "''") + "'");
            if (rule == null)
            {
                throw new ApplicationException("指定的编码生成规则不存在或已删除！");
            }
            bool defGen = false;
            // A null or unparseable defGen value counts as false.
            if (rule["defGen"] != null && !Boolean.TryParse(rule["defGen"].ToString(),out defGen))
            {
                defGen = false;
            }
            if (defGen)//启用内部SQL：执行SQL语句
            {
                if (rule["defGenCode"] == null || String.IsNullOrWhiteSpace(rule["defGenCode"].ToString()))
                {
                    throw new ApplicationException("指定的编码生成规则尚未提供内置生成编码功能！");
                }
            }
            // genCode is required even when defGen selects defGenCode.
            if (rule["genCode"] == null || String.IsNullOrWhiteSpace(rule["genCode"].ToString()))
            {
                throw new ApplicationException("指定的编码生成规则缺少相应的执行代码！");
            }
            if (rule["tagfield"] == null || String.IsNullOrWhiteSpace(rule["tagfield"].ToString()))
            {
                throw new ApplicationException("指定的编码生成规则尚指定编码应用的字段！");
            }
            string runSQL = "";
            if(defGen)
            {
                // The stored SQL is a format string in which {0} becomes the target row id and {1}
                // the tag field. For example, "...WHERE ID={0}" with tagRowId 7 gives "...WHERE
                // ID=7".
                runSQL= String.Format(rule["defGenCode"].ToString(), tagRowId , rule["tagfield"].ToString());
            }
            else
            {
                runSQL = String.Format(rule["genCode"].ToString(), tagRowId, rule["tagfield"].ToString());
            }
            var row = _sqlsvr.SingleRow(runSQL);
            if (row == null)
            {
                throw new ApplicationException("指定的编码生成规则未查询到目标数据行！");
            }
            // A one-column result is returned as the raw value rather than a string. Wider rows
            // fill the ruleCode template.
            if (row.Count == 1)//返回预案包含的值
            {
                return row.Values.First();
            }
            else//自定义拼接条件的值
            {
                return GetCustomCode(rule["ruleCode"].ToString(), row);
            }
        }

        /// <summary>
        /// 根据编码规则获取编码
        /// </summary>
        /// <param name="codeTemplate">编码模板</param>
        /// <param name="dataSource">数据源</param>
        private static string GetCustomCode(string codeTemplate, Dictionary<string, object> dataSource)
        {
            string code = codeTemplate;
            // A null or blank template is returned unchanged. Otherwise the placeholders are
            // filled by the same rules as in the instance overload.
            if (!String.IsNullOrWhiteSpace(codeTemplate))
            {
                string[] customCodeFormat = codeTemplate.Split(new string[] { "${", "}" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var sub in customCodeFormat)
                {
                    string[] codeInfo = sub.Split(',');
                    if (!dataSource.ContainsKey(codeInfo[0]) || dataSource[codeInfo[0]] == null || dataSource[codeInfo[0]] == DBNull.Value)
                    {
                        code = code.Replace("${" + sub + "}", "");
                    }
                    else if (codeInfo.Length > 1)
                    {
                        string relCode = dataSource[codeInfo[0]].ToString();
                        int codeLength = Convert.ToInt32(codeInfo[1]);
                        // A value shorter than the length asked for is taken whole.
                        code = code.Replace("${" + sub + "}", relCode.Substring(Math.Max(0, relCode.Length - codeLength)));
                    }
                    else
                    {
                        code = code.Replace("${" + sub + "}", dataSource[codeInfo[0]].ToString());
                    }
                }
            }
            return code;
        }
    }
}
