/*
 * Holds process-wide settings as static members. The static constructor copies some of them from
 * the app settings once, while others are read from and written to the t_base_var key/value table
 * on every access. The class also derives the checker API addresses from hostAddr, caches enabled
 * T_Translate rows, fetches license info, sends mail and decides from PermissionList whether a
 * control is enabled. Static field initializers, sqlitesvr among them, run before the static
 * constructor, and that runs before any member is first used, so config values are in place before
 * FileContent builds its requests.
 */
using QuadeLia.InsepectClient.Control;
using Newtonsoft.Json;
using QUALARA;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows.Forms;

namespace QuadeLia.InspectClient.Libs
{
    public class SysVar
    {
        /// <summary>
        /// Shared by every database-backed property below. It is created when the class is first
        /// used.
        /// </summary>
        static SqliteSvr sqlitesvr = new SqliteSvr();
        #region constructor
        /// <summary>
        /// Each setting is applied only when its key exists. Without hostAddr, _hostAddr stays null
        /// and the API addresses become bare relative paths such as "api/fileChecker/TextChecker".
        /// lableColor is read as an ARGB integer; for example, -16777216 gives opaque black.
        /// </summary>
        static SysVar()
        {
            if (ConfigurationManager.AppSettings["clientId"] != null)
            {
                clientId = ConfigurationManager.AppSettings["clientId"];
            }

            if (ConfigurationManager.AppSettings["clientSecret"] != null)
            {
                clientSecret = ConfigurationManager.AppSettings["clientSecret"];
            }

            if (ConfigurationManager.AppSettings["fastMode"] != null)
            {
                fastMode = ConvertX.ToBoolean(ConfigurationManager.AppSettings["fastMode"]);
            }

            if (ConfigurationManager.AppSettings["regCode"] != null)
            {
                regCode = ConfigurationManager.AppSettings["regCode"];
            }

            if (ConfigurationManager.AppSettings["hostAddr"] != null)
            {
                hostAddr = ConfigurationManager.AppSettings["hostAddr"];
            }

            if (ConfigurationManager.AppSettings["lableColor"] != null)
            {
                lableColor = Color.FromArgb(ConvertX.ToInt(ConfigurationManager.AppSettings["lableColor"]));
            }
            // Fills the translation cache now, so the first read of Trans doesn't query the
            // database.
            ReloadTrans();
        } 
        #endregion

        #region local variable define
        static string _style = AppDomain.CurrentDomain.BaseDirectory + @"style\default\";
        static string _hostAddr;
        /// <summary>
        /// Grows as Permission meets new form and control pairs, each of which is added as enabled.
        /// </summary>
        public static List<Power> PermissionList = new List<Power>();
        #endregion

        #region property define
        /// <summary>
        /// Compared with "admin" in Permission, where null counts as not admin.
        /// </summary>
        public static string Account { get; set; }
        #endregion

        #region  local method define
        /// <summary>
        /// Creates the style folder on first read if it is missing, then returns its path.
        /// </summary>
        public static string StylePath
        {
            get
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "style";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }
        public static string Style 
        {
            get 
            {
                return _style;
            }
            set 
            {
                
                if (_style != value)
                {
                    _style = value;
                }
            }
        }

        public static bool fastMode { get; set; } 

        /// <summary>
        /// 软件注册码
        /// </summary>
        public static string regCode { get; set; }
        /// <summary>
        /// Each get queries t_base_var, and a missing key reads as false. The setter first checks
        /// whether the key exists to choose between update and insert, so writing only through
        /// these setters leaves at most one row per key. The other t_base_var properties follow the
        /// same pattern.
        /// </summary>
        public static bool AutomaticLogon
        {
            get { return ConvertX.ToBoolean(sqlitesvr.GetSingle("select value from t_base_var where [key] = 'AutomaticLogon'") ?? "false"); }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'AutomaticLogon'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value.ToString() + "' where [key] = 'AutomaticLogon'");
                }
                else
                {
                    // This insert has no column list, so it relies on t_base_var having key and
                    // value as its only columns, in that order.
                    sqlitesvr.NonQuery("insert into t_base_var select 'AutomaticLogon', '" + value.ToString() + "'");
                }
            }
        }
        public static string AccountNo
        {
            get { return sqlitesvr.GetSingle("select value from t_base_var where [key] = 'Account'")?.ToString() ?? ""; }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'Account'")) == 1)
                {
                    // Single quotes are doubled so a value like it's is stored as typed. A null
                    // value concatenates as nothing and is saved as an empty string.
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value?.Replace("'", "''") + "' where [key] = 'Account'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'Account', '" + value?.Replace("'", "''") + "'");
                }
            }
        }
        public static string PasswordNo
        {
            get { return sqlitesvr.GetSingle("select value from t_base_var where [key] = 'Password'")?.ToString() ?? ""; }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'Password'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value?.Replace("'", "''") + "' where [key] = 'Password'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'Password', '" + value?.Replace("'", "''") + "'");
                }
            }
        }
        /// <summary>
        /// FileContent.Analysis reads this for every page, so a change made during a run applies to
        /// the pages that remain.
        /// </summary>
        public static bool textDetection 
        {
            get { return ConvertX.ToBoolean(sqlitesvr.GetSingle("select value from t_base_var where [key] = 'textDetection'") ?? "false"); }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'textDetection'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value.ToString() + "' where [key] = 'textDetection'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'textDetection', '" + value.ToString() + "'");
                }
            }
        }
        public static bool imageDetection
        {
            get { return ConvertX.ToBoolean(sqlitesvr.GetSingle("select value from t_base_var where [key] = 'imageDetection'") ?? "false"); }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'imageDetection'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value.ToString() + "' where [key] = 'imageDetection'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'imageDetection', '" + value.ToString() + "'");
                }
            }
        }
        public static bool OnlyDetect
        {
            get { return ConvertX.ToBoolean(sqlitesvr.GetSingle("select value from t_base_var where [key] = 'OnlyDetect'") ?? "false"); }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'OnlyDetect'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value.ToString() + "' where [key] = 'OnlyDetect'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'OnlyDetect', '" + value.ToString() + "'");
                }
            }
        }
        /// <summary>
        /// Follows the same pattern as AccountNo; an absent key reads as an empty string.
        /// </summary>
        public static string GenerateMode
        {
            get { return sqlitesvr.GetSingle("select value from t_base_var where [key] = 'GenerateMode'")?.ToString() ?? ""; }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'GenerateMode'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value?.Replace("'", "''") + "' where [key] = 'GenerateMode'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'GenerateMode', '" + value?.Replace("'", "''") + "'");
                }
            }
        }
        public static string ReportFormat
        {
            get { return sqlitesvr.GetSingle("select value from t_base_var where [key] = 'ReportFormat'")?.ToString() ?? ""; }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'ReportFormat'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value?.Replace("'", "''") + "' where [key] = 'ReportFormat'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'ReportFormat', '" + value?.Replace("'", "''") + "'");
                }
            }
        }
        /// <summary>
        /// Reads as 30 when the key is absent.
        /// </summary>
        public static int masked
        {
            get { return ConvertX.ToInt( sqlitesvr.GetSingle("select value from t_base_var where [key] = 'masked'") ?? "30"); }
            set
            {
                if (ConvertX.ToInt(sqlitesvr.GetSingle("select 1 from t_base_var where [key] = 'masked'")) == 1)
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value.ToString() + "' where [key] = 'masked'");
                }
                else
                {
                    sqlitesvr.NonQuery("insert into t_base_var select 'masked', '" + value.ToString() + "'");
                }
            }
        }
        public static Color lableColor { get; set; }
        /// <summary>
        /// Built from hostAddr on each read. A hostAddr of "srv" is stored as "srv/", which gives
        /// "srv/api/fileChecker/ImageChecker".
        /// </summary>
        public static string apiImageCheckerAddr
        {
            get
            {
                return hostAddr + @"api/fileChecker/ImageChecker";
            }
        }
        public static string apiTextCheckerAddr
        {
            get
            {
                return hostAddr + @"api/fileChecker/TextChecker";
            }
        }
        public static string apiLicenseAddr
        {
            get
            {
                return hostAddr + @"api/fileChecker/GetLicense";
            }
        }
        /// <summary>
        /// The setter appends a trailing slash when one is missing, so the API paths above can be
        /// joined directly.
        /// </summary>
        public static string hostAddr
        {
            get { return _hostAddr; }
            set
            {
                if (!value.EndsWith("/"))
                {
                    _hostAddr = value + "/";
                }
                else
                {
                    _hostAddr = value;
                }
            }
        }
        /// <summary>
        /// Sent as a header on every checker call and as a form field to the license call.
        /// </summary>
        public static string clientId { get; set; }
        public static string clientSecret { get; set; }
        /// <summary>
        /// Sent to the license endpoint by GetLicense.
        /// </summary>
        public static string token { get; set; }

        /// <summary>
        /// Unlike the other settings, presence is tested by reading the value itself, and the
        /// insert names its columns. An absent key reads as 0, the fallback given to
        /// ConvertX.ToInt.
        /// </summary>
        public static int AutoSendMail
        {
            get
            {
                return ConvertX.ToInt(sqlitesvr.GetSingle("select value from t_base_var where [key] = 'AutoSendMail'"), 0);
            }
            set
            {
                var number = sqlitesvr.GetSingle("select value from t_base_var where [key] = 'AutoSendMail'");
                if (number == null)
                {
                    sqlitesvr.NonQuery("insert into t_base_var([key], value) select 'AutoSendMail','" + value.ToString() + "'");
                }
                else
                {
                    sqlitesvr.NonQuery("update t_base_var set value = '" + value.ToString() + "' where [key] = 'AutoSendMail'");
                }
            }
        }

        /// <summary>
        /// Enabled T_Translate rows keyed by their first column, with the whole row as each value.
        /// </summary>
        static Dictionary<string, object[]> _trans;
        public static Dictionary<string, object[]> Trans 
        {
            get 
            {
                if (_trans == null)
                {
                    _trans = ReloadTrans();
                }
                return _trans;
            }
        }
        /// <summary>
        /// Builds a fresh dictionary and then replaces the cache; a null table gives an empty
        /// dictionary. Two enabled rows with the same first-column value make Dictionary.Add throw,
        /// and that exception reaches the caller. When the caller is the static constructor, it
        /// surfaces as a TypeInitializationException.
        /// </summary>
        internal static Dictionary<string, object[]> ReloadTrans()
        {
            SqliteSvr svr = new SqliteSvr();
            Dictionary<string, object[]> result = new Dictionary<string, object[]>();

            DataTable dt = svr.Table("select * from T_Translate where enabled = 1");
            if(dt!=null)
            {
                foreach (DataRow item in dt.Rows)
                {
                    result.Add(item[0].ToString(), item.ItemArray);
                }
            }
            if (_trans != null)
            {
                lock (_trans)
                {
                    _trans = result;
                }
            }
            else
            {
                _trans = result;
            }
            return result;
        }
        /// <summary>
        /// Waits up to 1000 ms. An empty body yields a blank LicenseInfo, while any exception, such
        /// as unparseable JSON, yields null, so callers must handle both.
        /// </summary>
        internal static LicenseInfo GetLicense()
        {
            try
            {
                var client = new RestClient(apiLicenseAddr);
                client.Timeout = 1000;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("token", token); 
                request.AddParameter("clientId", clientId);
                IRestResponse response = client.Execute(request);
                // Checked before parsing because JsonConvert gives null for an empty string, not a
                // LicenseInfo.
                if (response.Content == "")
                {
                    return new LicenseInfo();
                }
                var result = JsonConvert.DeserializeObject<LicenseInfo>(response.Content);
                return result;
            }
            catch 
            {
                return null;
            }
        }

        /// <summary>
        /// Stored as a JSON string array. It is null when the key is absent or its value can't be
        /// parsed.
        /// </summary>
        public static string[] SendMailList
        {
            get 
            {
                try
                {
                    var json = sqlitesvr.GetSingle("select value from t_base_var WHERE [key] = 'SendMailList'");
                    if (json != null)
                    {
                        return JsonConvert.DeserializeObject<string[]>(json.ToString());
                    }
                    return null;
                }
                catch (Exception) { return null; }
            }
        }
        /// <summary>
        /// Returns "OK" on success or the exception message on any failure, so callers compare the
        /// returned string. Recipients come from to, one per line, and the SMTP host is the
        /// smtpHost app setting when present.
        /// </summary>
        public static string SendMailForAliy(string account, string Alias, string to, string subject, string body, bool isBodyHtml = false, string from = "")
        {
            try
            {
                // Splits on CRLF only. Blank entries are skipped, and one malformed address
                // throws, so no mail is sent.
                var al = to.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                using MailMessage msg = new MailMessage();
                foreach (var item in al)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        msg.To.Add(new MailAddress(item));
                    }
                }

                msg.From = new MailAddress("automail@notify.example", "auto mail server");
                msg.Subject = subject;
                msg.Body = body;
                msg.IsBodyHtml = isBodyHtml;
                using SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["smtpHost"] ?? "smtpdm.aliyun.com", 80);

                smtp.EnableSsl = true;
                smtp.Credentials = new NetworkCredential("automail@notify.example", "<SMTP_PASSWORD>");
                smtp.Send(msg);
                return "OK";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Reads the form name from the form's Tag and the control name from AccessibleName, which
        /// is checked only for ImgButton and ButtonX. No Tag or no name allows the control, and an
        /// unknown pair is added as enabled. The admin account, matched case-insensitively, is
        /// always allowed; for anyone else the stored Enable flag decides. Any exception, such as a
        /// control not on a form so that FindForm returns null, gives false.
        /// </summary>
        public static bool Permission(Control ctl)
        {
            try
            {
                if (ctl.FindForm().Tag == null)
                {
                    return true;
                }
                var formName = ctl.FindForm().Tag.ToString();
                var controlname = "";
                if (ctl is ImgButton)
                {
                    var btn = ctl as ImgButton;
                    if (!string.IsNullOrWhiteSpace(btn.AccessibleName))
                    {
                        controlname = btn.AccessibleName;
                    }
                }
                else if (ctl is ButtonX)
                {
                    var btn = ctl as ButtonX;
                    if (!string.IsNullOrWhiteSpace(btn.AccessibleName))
                    {
                        controlname = btn.AccessibleName;
                    }
                }
                if (string.IsNullOrWhiteSpace(controlname))
                {
                    return true;
                }
                // Matches form and control names exactly and case-sensitively.
                var pw = PermissionList.Find(x => x.FormName == formName && x.Control == controlname);
                if (pw == null)
                {
                    pw = new Power() { FormName = formName, Control = controlname, Enable=true };
                    PermissionList.Add(pw);
                }
                // The pair is still recorded for admin before this check returns true.
                if (Account!=null&&Account.ToLower() == "admin")
                {
                    return true;
                }
                return pw.Enable;
            }
            catch (Exception)
            {
                return false;
            }

        }

        #endregion
    }
}
