/*
 * Checks SysVar's static settings and helpers against the local SQLite database, a Responder and
 * WinForms controls. Settings are read from and written to t_base_var by key, so the first test
 * deletes its keys to see defaults, then writes each value twice to cover both the first write and
 * a replacing one. SysVar's state is static and shared between tests, which is why the permission
 * test resets Account at its end.
 */
using QUALARA;
using QuadeLia.InsepectClient.Control;
using QuadeLia.InspectClient.Libs;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuadeLia.Tests
{
    public class SysVarTests
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own SqliteSvr onto the
        /// same database.
        /// </summary>
        readonly SqliteSvr db = new SqliteSvr();

        [Fact]
        public void Settings_RoundTripThroughSliteDb()
        {
            // Removing these keys makes SysVar fall back to its defaults.
            db.NonQuery("delete from t_base_var where [key] in ('masked', 'AutoSendMail', 'SendMailList', 'OnlyDetect')");
            Assert.Equal(30, SysVar.masked);
            Assert.False(SysVar.OnlyDetect);
            Assert.Equal(0, SysVar.AutoSendMail);
            Assert.Null(SysVar.SendMailList);

            // Two values in turn, so the second write replaces a stored value rather than adding
            // one.
            foreach (bool value in new[] { true, false })
            {
                SysVar.AutomaticLogon = value;
                SysVar.textDetection = value;
                SysVar.imageDetection = value;
                SysVar.OnlyDetect = value;
                Assert.Equal(value, SysVar.AutomaticLogon);
                Assert.Equal(value, SysVar.textDetection);
                Assert.Equal(value, SysVar.imageDetection);
                Assert.Equal(value, SysVar.OnlyDetect);
            }
            // A value with a single quote checks that writes survive SQL quoting.
            foreach (string value in new[] { "O'Brien", "admin" })
            {
                SysVar.AccountNo = value;
                SysVar.PasswordNo = value;
                SysVar.GenerateMode = value;
                SysVar.ReportFormat = value;
                Assert.Equal(value, SysVar.AccountNo);
                Assert.Equal(value, SysVar.PasswordNo);
                Assert.Equal(value, SysVar.GenerateMode);
                Assert.Equal(value, SysVar.ReportFormat);
            }
            SysVar.masked = 45;
            SysVar.masked = 50;
            Assert.Equal(50, SysVar.masked);
            SysVar.AutoSendMail = 2;
            SysVar.AutoSendMail = 3;
            Assert.Equal(3, SysVar.AutoSendMail);
            // Two writes leave one row for the key.
            Assert.Equal(1, ConvertX.ToInt(db.GetSingle("select count(*) from t_base_var where [key] = 'AutoSendMail'")));

            // The list is stored as a JSON array; text that is not JSON reads as null.
            db.NonQuery("insert into t_base_var([key], value) values('SendMailList', '[\"a@example.com\",\"b@example.com\"]')");
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, SysVar.SendMailList);
            db.NonQuery("update t_base_var set value = 'not json' where [key] = 'SendMailList'");
            Assert.Null(SysVar.SendMailList);
        }

        [Fact]
        public void ReloadTrans_TakesOnlyEnabledRows()
        {
            db.NonQuery("delete from T_Translate");
            db.NonQuery("insert into T_Translate([key], value, enabled) values('btnOk', '确定', 1), ('btnOld', '旧', 0)");

            // ReloadTrans reads T_Translate into Trans, keeping only rows with enabled set.
            SysVar.ReloadTrans();

            Assert.Equal(new[] { "btnOk" }, SysVar.Trans.Keys);
            // Each entry holds the whole row, key, value and enabled, with the integer as a long.
            Assert.Equal(new object[] { "btnOk", "确定", 1L }, SysVar.Trans["btnOk"]);
        }

        [Fact]
        public void GetLicense_RefusedByServer_GivesEmptyLicence()
        {
            using (var server = new Responder((path, form) => (403, "")))
            {
                // hostAddr has no trailing slash; GetLicense adds the path itself.
                SysVar.hostAddr = server.Url.TrimEnd('/');
                SysVar.token = "token-1";

                LicenseInfo licence = SysVar.GetLicense();

                var request = server.Requests.Single();
                Assert.Equal("/api/fileChecker/GetLicense", request.Path);
                Assert.Equal("token-1", request.Form["token"]);
                Assert.Equal("test-client", request.Form["clientId"]);
                // A refused request still gives a LicenseInfo, with its fields left null.
                Assert.NotNull(licence);
                Assert.Null(licence.CallApi);
                Assert.Null(licence.License_Limit);
            }
        }

        [Fact]
        public void SendMailForAliy_UnreachableServer_GivesErrorText()
        {
            // Empty first two arguments and a CRLF-separated recipient list; with no mail server
            // reachable the method returns error text instead of throwing.
            string result = SysVar.SendMailForAliy("", "", "someone@example.com\r\nother@example.com", "subject", "body");

            Assert.NotEqual("OK", result);
            Assert.False(string.IsNullOrWhiteSpace(result));
        }

        [Fact]
        public void Permission_FollowsFormTagControlNameAndAccount()
        {
            var form = new Form() { Tag = "FrmMain" };
            var named = new ImgButton() { AccessibleName = "btnDelete" };
            var other = new ButtonX() { AccessibleName = "btnSave" };
            var unnamed = new ButtonX();
            // The controls take the form as parent, whose Tag names the form in permission
            // entries.
            form.Controls.AddRange(new Control[] { named, other, unnamed });
            SysVar.Account = "user";
            SysVar.PermissionList.Clear();

            // With no entry yet, Permission adds an enabled one for this form and control and
            // allows it.
            Assert.True(SysVar.Permission(named));
            Assert.Contains(SysVar.PermissionList, x => x.FormName == "FrmMain" && x.Control == "btnDelete" && x.Enable);
            SysVar.PermissionList.Single(x => x.Control == "btnDelete").Enable = false;
            SysVar.PermissionList.Add(new Power() { FormName = "FrmMain", Control = "btnSave", Enable = false });
            // A disabled entry denies its control.
            Assert.False(SysVar.Permission(named));
            Assert.False(SysVar.Permission(other));
            // A control without AccessibleName is allowed.
            Assert.True(SysVar.Permission(unnamed));
            // A control on a form with no Tag is allowed, while one with no parent is denied.
            Assert.True(SysVar.Permission(new ImgButton() { Parent = new Form(), AccessibleName = "btnDelete" }));
            Assert.False(SysVar.Permission(new ImgButton()));
            // Account Admin is allowed despite the disabled entry.
            SysVar.Account = "Admin";
            Assert.True(SysVar.Permission(named));
            // Account is static, so it is reset for later tests.
            SysVar.Account = null;
        }
    }
}
