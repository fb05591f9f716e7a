/*
 * Drives the hot folder list form and the file monitor against a temp folder, all on the test
 * thread. A HotfolderPath setting that points at a missing folder must leave the list empty.
 * Pointed at the real folder, the shown form must list both files with date, size and 0%. Once the
 * monitor starts, both files must leave the folder: each is moved under img\yyyyMM\<name>\, the
 * page image is written and one passing record is stored. The setting row is deleted in finally,
 * so later runs do not see the temp path.
 */
using QuadeLia.InsepectClient;
using QuadeLia.InsepectClient.setting;
using QuadeLia.InspectClient.Libs;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuadeLia.Tests
{
    public class HotFolderTests
    {
        /// <summary>
        /// Polls done every 20 ms. Application.DoEvents lets the form's timer and UI updates run on
        /// this thread in between. The test fails once the given seconds are up, for example after
        /// about 500 polls for 10 seconds.
        /// </summary>
        static void Pump(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // The list and the monitor share Program.fileMonitor and the hot folder setting, so one
        // test takes both in turn: a started monitor would take the list's files away.
        [Fact]
        public void ListShowsWaitingPdfs_ThenMonitorAnalysesEachAndMovesItOut()
        {
            string hot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(hot);
            string pdf = TestPdf.Write(Path.Combine(hot, "hot-sample.pdf"), new[] { (72, 700, 12, "Hot folder page") });
            string big = Path.Combine(hot, "big-sample.pdf");
            // 1536 zero bytes do not make a PDF, so this file fails analysis. 1536 / 1024 = 1.5
            // gives the "1.50KB" size expected below.
            File.WriteAllBytes(big, new byte[1536]);
            var db = new SqliteSvr();
            // A hot folder that is not there leaves the list empty on a refresh.
            db.NonQuery("delete from t_base_var where [key] = 'HotfolderPath'");
            db.NonQuery("insert into t_base_var([key], value) values('HotfolderPath', '" + hot + "-missing')");
            using (var missing = new FrmHotFileList())
            {
                // Calling the private tick handler directly runs one refresh without showing the
                // form.
                typeof(FrmHotFileList).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(missing, new object[] { null, EventArgs.Empty });
                Assert.Empty(missing.Controls.OfType<ListView>().Single().Items);
            }
            db.NonQuery("delete from t_base_var where [key] = 'HotfolderPath'");
            db.NonQuery("insert into t_base_var([key], value) values('HotfolderPath', '" + hot + "')");
            SysVar.textDetection = false;
            SysVar.imageDetection = true;
            using (var checker = new Responder((path, form) => (200, "{\"log_id\":1,\"conclusion\":\"合规\",\"conclusionType\":1}")))
            {
                SysVar.hostAddr = checker.Url;
                try
                {
                    // The monitor is created before the form but started only after the list has
                    // been checked, so no file leaves the folder while the list is read.
                    Program.fileMonitor = new FileMonitor();
                    using (var form = new FrmHotFileList())
                    {
                        form.Show();
                        ListView list = form.Controls.OfType<ListView>().Single();
                        Pump(() => list.Items.Count == 2, 10);
                        ListViewItem item = list.Items.Cast<ListViewItem>().Single(x => x.Text == "hot-sample.pdf");
                        Assert.Equal(pdf, item.Name);
                        Assert.Equal(File.GetLastWriteTime(pdf).ToString("yyyy-MM-dd HH:mm"), item.SubItems[1].Text);
                        Assert.Equal(new FileInfo(pdf).Length + "Byte", item.SubItems[2].Text);
                        Assert.Equal("0%", item.SubItems[3].Text);
                        // Formatting 1.5 in the current culture matches the decimal separator the
                        // form shows.
                        Assert.Equal(1.5.ToString("f2") + "KB", list.Items.Cast<ListViewItem>().Single(x => x.Text == "big-sample.pdf").SubItems[2].Text);

                        Program.fileMonitor.Start();
                        Pump(() => list.Items.Count == 0 && Directory.GetFiles(hot).Length == 0, 30);
                    }
                    // A file that fails to analyse leaves the folder too.
                    string month = DateTime.Now.ToString("yyyyMM");
                    Assert.True(File.Exists(AppDomain.CurrentDomain.BaseDirectory + $"img\\{month}\\hot-sample\\hot-sample.pdf"));
                    Assert.True(File.Exists(AppDomain.CurrentDomain.BaseDirectory + $"img\\{month}\\big-sample\\big-sample.pdf"));
                    Assert.True(File.Exists(AppDomain.CurrentDomain.BaseDirectory + $"img\\{month}\\hot-sample\\1.jpg"));
                    // GetSingle hands back the count as an object, so it is converted to an int
                    // before the comparison.
                    Assert.Equal(1, ConvertX.ToInt(db.GetSingle("select count(*) from t_checker_record where isPass = 1 and fileName = '" + pdf + "'")));
                }
                finally
                {
                    db.NonQuery("delete from t_base_var where [key] = 'HotfolderPath'");
                }
            }
        }
    }
}
