/*
 * Tests that build PDFs of positioned text lines, run FileContent.Analysis on them and check the
 * pages' text, rendered JPEGs, progress and completion events, and the text and image check
 * requests. Analyse points SysVar.hostAddr at a local Responder that answers with one fixed body,
 * so each test chooses what the check service replies. Each test then reads the outcome three
 * ways: the page's Error and CheckResult, its CheckerRecord list, and the t_checker_record rows
 * named by RecIdList. SysVar is static, so each test that checks sets hostAddr and both detection
 * flags again before it runs Analysis.
 */
using PdfiumViewer;
using QUALARA;
using QuadeLia.InsepectClient.extr;
using QuadeLia.InspectClient.Libs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace QuadeLia.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// A rejection with conclusionType 2 and one data item of type 11 whose hits list the word
        /// "forbidden". The record's id is expected to be the top-level log_id, not the 5000000003
        /// inside rawData.
        /// </summary>
        const string Rejected = "{\"log_id\":5000000000,\"conclusion\":\"不合规\",\"conclusionType\":2,\"data\":[{\"type\":11,\"subType\":0,\"conclusion\":\"不合规\",\"conclusionType\":2,\"msg\":\"违禁词\",\"hits\":[{\"words\":[\"forbidden\"]}]}],\"rawData\":[{\"type\":11,\"results\":[{\"log_id\":5000000003}]}]}";
        const string Passed = "{\"log_id\":5000000001,\"conclusion\":\"合规\",\"conclusionType\":1}";
        /// <summary>
        /// An error reply carries error_code and error_msg instead of a conclusion, and its
        /// error_msg becomes the page's CheckResult.
        /// </summary>
        const string ErrorReply = "{\"log_id\":5000000002,\"error_code\":216100,\"error_msg\":\"invalid param\"}";

        /// <summary>
        /// Each PDF goes in a fresh temp folder, so the file is always named sample.pdf, as the
        /// form check expects, while its full path is unique. The SQL counts filter on that full
        /// path, so rows from other tests and earlier runs are not counted.
        /// </summary>
        static string NewPdf(params (int x, int y, int size, string text)[][] pages)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return TestPdf.Write(Path.Combine(dir, "sample.pdf"), pages);
        }

        static FileContent Analyse(string pdf, string reply, bool text, bool image, out Responder checker)
        {
            // Every request gets status 200 and the same body whatever its path. With both flags
            // on, the text and the image check therefore read the same reply.
            checker = new Responder((path, form) => (200, reply));
            SysVar.hostAddr = checker.Url;
            SysVar.textDetection = text;
            SysVar.imageDetection = image;
            var fc = new FileContent() { FileName = pdf };
            fc.Analysis(true);
            return fc;
        }

        [Fact]
        public void Analysis_GivesEachPageItsTextImageAndProgress()
        {
            string pdf = NewPdf(new[] { (72, 700, 12, "Page one line one"), (72, 688, 12, "Page one line two") },
                                new[] { (72, 700, 12, "Page two only line") });
            var fc = new FileContent() { FileName = pdf };
            var progress = new List<int>();
            int completed = 0;
            fc.OnFileProcess += (sender, process) => progress.Add(process);
            fc.OnFileComplete += sender => completed++;
            // Rethrowing from the error handler makes any analysis error fail this test.
            fc.OnFileError += (sender, ex) => throw ex;

            fc.Analysis();

            Assert.Equal(2, fc.TotalPageNum);
            // With two pages, progress is reported once per page, as 50 and then 100.
            Assert.Equal(new[] { 50, 100 }, progress);
            Assert.Equal(1, completed);
            Assert.Equal(100, fc.Process);
            Assert.Equal(new[] { 1, 2 }, fc.PageInfo.Select(x => x.CurrentPageNum));
            // The lines of a page are joined with "\r\n" in top-to-bottom order.
            Assert.Equal("Page one line one\r\nPage one line two", fc.PageInfo[0].TextContent);
            Assert.Equal("Page two only line", fc.PageInfo[1].TextContent);
            foreach (PageContent page in fc.PageInfo)
            {
                Assert.StartsWith(fc.ImageOutputPath, page.SketchMap);
                using (var image = Image.FromStream(File.OpenRead(page.SketchMap)))
                {
                    Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                    Assert.Equal(new Size(816, 1056), image.Size);
                }
            }
            Assert.False(fc.Error);
        }

        [Fact]
        public void Analysis_ReadsColumnsInOrderAndKeepsEveryRegion()
        {
            string pdf = NewPdf(
                // The right column comes first in the page text.
                new[] { (320, 700, 12, "Right one"), (320, 688, 12, "Right two"), (50, 700, 12, "Left one"), (50, 688, 12, "Left two") },
                // A title close above a paragraph that starts further left, then a second paragraph.
                new[] { (90, 715, 12, "The Title"), (50, 700, 12, "Para one"), (50, 600, 12, "Para two a"), (50, 588, 12, "Para two b") });
            var fc = new FileContent() { FileName = pdf };

            fc.Analysis();

            // The right column comes first in the page's text stream, yet the left column is read
            // first.
            Assert.Equal("Left one\r\nLeft two\r\nRight one\r\nRight two", fc.PageInfo[0].TextContent);
            // The title is kept, although it sits just above a paragraph that starts further left.
            // It comes out after "Para one", and the second paragraph follows.
            Assert.Equal("Para one\r\nThe Title\r\nPara two a\r\nPara two b", fc.PageInfo[1].TextContent);
            // A piece of text the page search does not find is left out.
            using (PdfDocument doc = PdfDocument.Load(pdf))
            {
                // The last argument is the page index 0. A line the page search cannot find is
                // dropped and is not passed through.
                Assert.Equal("Left one", Ext.SortByPageContent(doc, "Left one\r\nNot on the page", 0));
            }
        }

        [Fact]
        public void Analysis_MissingFile_RaisesErrorNotCompletion()
        {
            // A new GUID name means the file does not exist. The test expects an error event, no
            // completion and no pages.
            var fc = new FileContent() { FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf") };
            Exception error = null;
            fc.OnFileError += (sender, ex) => error = ex;
            fc.OnFileComplete += sender => Assert.Fail("completed");

            fc.Analysis();

            Assert.IsType<FileNotFoundException>(error);
            Assert.Empty(fc.PageInfo);
        }

        [Fact]
        public void TextCheck_Rejected_StoresFailingRecordWithHitWords()
        {
            string pdf = NewPdf(new[] { (72, 700, 12, "Some forbidden text") });
            FileContent fc = Analyse(pdf, Rejected, true, false, out Responder checker);
            // The responder is disposed once Analyse has returned, and only then are its Requests
            // read.
            checker.Dispose();

            var request = checker.Requests.Single();
            Assert.Equal("/api/fileChecker/TextChecker", request.Path);
            // The page text is sent as Base64 of its UTF-8 bytes, with the bare file name and the
            // 1-based page number beside it.
            Assert.Equal("Some forbidden text", Encoding.UTF8.GetString(Convert.FromBase64String(request.Form["textBase64"])));
            Assert.Equal("sample.pdf", request.Form["file"]);
            Assert.Equal("1", request.Form["pagenumber"]);
            Assert.Equal("test-client", request.Headers["clientId"]);
            PageContent page = fc.PageInfo.Single();
            Assert.True(page.Error);
            Assert.Contains("forbidden", page.CheckResult);
            CheckerResult record = page.CheckerRecord.Single();
            Assert.False(record.isPass);
            Assert.Equal("5000000000", record.id);
            Assert.Equal("百度官方违禁词库", record.modelType);
            Assert.Contains("forbidden", record.because);
            // RecIdList holds the ids of the rows stored for this page. SQLite hands isPass back
            // as a long, hence 0L.
            var row = new SqliteSvr().SingleRow("select * from t_checker_record where id = " + page.RecIdList.Single());
            Assert.Equal(pdf, row["fileName"]);
            Assert.Equal(0L, row["isPass"]);
            Assert.Equal("5000000000", row["logId"]);
            Assert.Contains("forbidden", row["because"].ToString());
        }

        [Theory]
        [InlineData(Passed, false, "OK", 0)]
        [InlineData(ErrorReply, true, "invalid param", 1)]
        public void TextCheck_PassedOrErrorReply(string reply, bool error, string checkResult, int records)
        {
            string pdf = NewPdf(new[] { (72, 700, 12, "Plain text") });
            FileContent fc = Analyse(pdf, reply, true, false, out Responder checker);
            checker.Dispose();

            PageContent page = fc.PageInfo.Single();
            Assert.Equal(error, page.Error);
            Assert.Equal(checkResult, page.CheckResult);
            Assert.Equal(records, page.RecIdList.Count);
            // A passed reply leaves no records, so this check only bites for the error reply,
            // whose single record carries the error message as its reason.
            Assert.All(page.CheckerRecord, x => Assert.Equal(checkResult, x.because));
        }

        [Fact]
        public void Checks_EmptyReply_FlagPageAndStoreFailingRecords()
        {
            string pdf = NewPdf(new[] { (72, 700, 12, "Plain text") });
            // An empty body with status 200 fails both checks. One failing record is stored for
            // each, text first, each with "200 OK" as its reason.
            FileContent fc = Analyse(pdf, "", true, true, out Responder checker);
            checker.Dispose();

            PageContent page = fc.PageInfo.Single();
            Assert.True(page.Error);
            Assert.Equal(new[] { "text", "image" }, page.CheckerRecord.Select(x => x.contentType));
            Assert.All(page.CheckerRecord, x => Assert.False(x.isPass));
            // The count is 2 only because the file path is unique to this test.
            Assert.Equal(2L, new SqliteSvr().GetSingle("select count(*) from t_checker_record where isPass = 0 and because = '200 OK' and fileName = '" + pdf + "'"));
        }

        [Fact]
        public void DataItem_NamesImageQualitySubTypes()
        {
            // The two subTypes of the image-quality model type get different names.
            Assert.Equal("图像清晰度", new DataItem { type = CheckerModelType.图像质量检测, subType = 0 }.subTypeName);
            Assert.Equal("图像美观度", new DataItem { type = CheckerModelType.图像质量检测, subType = 1 }.subTypeName);
        }

        [Fact]
        public void ImageCheck_SendsPageJpegAndStoresPassingRecord()
        {
            string pdf = NewPdf(new[] { (72, 700, 12, "Picture page") });
            FileContent fc = Analyse(pdf, Passed, false, true, out Responder checker);
            checker.Dispose();

            var request = checker.Requests.Single();
            Assert.Equal("/api/fileChecker/ImageChecker", request.Path);
            PageContent page = fc.PageInfo.Single();
            // The image check sends exactly the bytes of the JPEG the page was rendered to.
            Assert.Equal(File.ReadAllBytes(page.SketchMap), Convert.FromBase64String(request.Form["imageBase64"]));
            Assert.False(page.Error);
            Assert.True(page.CheckerRecord.Single().isPass);
            // A passed image check is stored with isPass 1.
            Assert.Equal(1L, new SqliteSvr().GetSingle("select isPass from t_checker_record where id = " + page.RecIdList.Single()));
        }
    }
}
