/*
 * Turns a PDF into per-page records: Analysis loads it with PdfiumViewer and, page by page,
 * extracts sorted text, renders a JPEG into a month-and-file folder and, when callApi is set,
 * sends the text and image to remote checker endpoints and stores the findings through SqliteSvr.
 * The cloud methods fill a PageContent's CheckerRecord, CheckResult and Error, and SaveRecords
 * writes each CheckerResult as a row and keeps the new ids in RecIdList. Callers follow progress
 * and outcome through the three events, and the Pdfium document exists only while one Analysis
 * call runs.
 */
using Newtonsoft.Json;
using PdfiumViewer;
using QUALARA;
using QuadeLia.InsepectClient.extr;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuadeLia.InspectClient.Libs
{
    /// <summary>
    /// One instance works on one FileName. Analysis never clears PageInfo, so calling it a second
    /// time on the same instance appends another full set of pages.
    /// </summary>
    public class FileContent : IDisposable
    {
        #region event define

        public event ProcessEventHanlder OnFileProcess;
        public event CompleteEventHanlder OnFileComplete;
        /// <summary>
        /// Receives any exception that escapes the page loop. When this fires, OnFileComplete is
        /// not raised, and the pages finished before the failure stay in PageInfo.
        /// </summary>
        public event ErrorEventHanlder OnFileError;

        #endregion

        #region property define
        public string FileName { get; set; }

        public int TotalPageNum { get; private set; }

        public List<PageContent> PageInfo { get; set; }

        /// <summary>
        /// True when any page's Error was set by a cloud check or a failed call. An empty list or a
        /// null PageInfo gives false.
        /// </summary>
        public bool Error
        {
            get
            {
                if (PageInfo != null)
                {
                    return PageInfo.Any(x => x.Error == true);
                }
                return false;
            }
        }

        /// <summary>
        /// Whole percentage of pages done, rounded down by integer division. After page 1 of 3 it
        /// is 100/3 = 33, and after page 3 it is 100.
        /// </summary>
        public int Process { get; set; }
        #endregion

        /// <summary>
        /// Field initializers run before this body, so pattern already holds its value when the
        /// regex for IsNumAndEnCh is built.
        /// </summary>
        public FileContent()
        {
            PageInfo = new List<PageContent>();
            regex = new Regex(pattern);
        }
        #region local variable define
        /// <summary>
        /// Static, so all instances share one schema-only table. The first SaveRecords call loads
        /// it, and after that it is only used to make new rows.
        /// </summary>
        static DataTable record;
        PdfiumViewer.PdfDocument doc;
        #endregion
        /// <summary>
        /// Recomputed on every read from the base directory, a six-digit year-and-month folder and
        /// the file name without its extension, so report.pdf ends up under img\yyyyMM\report.
        /// </summary>
        public string ImageOutputPath
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory + $"img\\{DateTime.Now.ToString("yyyyMM")}\\{Path.GetFileNameWithoutExtension(FileName)}";
            }
        }

        /// <summary>
        /// Without callApi, only text and page images are produced. With it, the SysVar switches
        /// choose the text and image checks, and SaveRecords runs even when both are off; it then
        /// stores nothing because CheckerRecord is empty.
        /// </summary>
        public void Analysis(bool callApi = false)
        {
            try
            {
                doc = PdfDocument.Load(FileName);
                TotalPageNum = doc.PageCount;
                // CreateDirectory does nothing when the folder already exists, so analysing the
                // same file name again in the same month overwrites the earlier page images.
                Directory.CreateDirectory(ImageOutputPath);
                string fileName = Path.GetFileName(FileName);
                for (int i = 0; i < TotalPageNum; i++)
                {
                    PageContent pc = new PageContent() { CurrentPageNum = i + 1 };
                    pc.TextContent = Ext.SortByPageContent(doc, doc.GetPdfText(i), i);
                    // The 96 DPI render is capped at 4096 pixels per side with the aspect ratio
                    // kept. For example, 5000x3000 gives 4096/5000*3000 = 2457.6, so the result is
                    // 4096x2457. A page already within bounds comes back as the same bitmap
                    // object.
                    using (Bitmap page = (Bitmap)doc.Render(i, 96, 96, false))
                    using (Bitmap image = ScaleProportional(page, Math.Min(page.Width, 4096), Math.Min(page.Height, 4096)))
                    {
                        // Page N is written as N.jpg, and this same path is read back for the
                        // image check.
                        pc.SketchMap = ImageOutputPath + $"\\{pc.CurrentPageNum}.jpg";
                        // Saved through a stream: the path may use backslashes, which only the file API maps.
                        using (FileStream fs = File.Create(pc.SketchMap))
                        {
                            image.Save(fs, ImageFormat.Jpeg);
                        }
                    }
                    if (callApi)
                    {
                        if (SysVar.textDetection)
                        {
                            // Text is sent as Base64 of its UTF-8 bytes. Empty text encodes to an
                            // empty string, which ToTextCloud skips without making a request.
                            ToTextCloud(pc, fileName, pc.CurrentPageNum, Convert.ToBase64String(Encoding.UTF8.GetBytes(pc.TextContent)), ImageOutputPath);
                        }
                        if (SysVar.imageDetection)
                        {
                            ToImageCloud(pc, fileName, pc.CurrentPageNum, Convert.ToBase64String(File.ReadAllBytes(pc.SketchMap)), ImageOutputPath);
                        }
                        SaveRecords(pc);
                    }
                    PageInfo.Add(pc);
                    Process = (i + 1) * 100 / TotalPageNum;
                    OnFileProcess?.Invoke(this, Process);
                }
                OnFileComplete?.Invoke(this);
            }
            catch (Exception ex)
            {
                OnFileError?.Invoke(this, ex);
            }
            finally
            {
                // Runs on success and failure alike and releases the PDF file. doc is still null
                // here only when Load itself threw.
                doc?.Dispose();
                doc = null;
            }
        }

        /// <summary>
        /// Stores each finding of the page in t_checker_record and keeps its new id.
        /// </summary>
        void SaveRecords(PageContent pc)
        {
            SqliteSvr svr = new SqliteSvr();
            // The schema comes from a query that matches no rows. Marking id AutoIncrement lets
            // NewRow fill that column locally before the insert.
            if (record == null)
            {
                record = svr.Table("select * from t_checker_record where 1 = 0");
                record.Columns["id"].AutoIncrement = true;
            }
            foreach (CheckerResult item in pc.CheckerRecord)
            {
                // NewRow only makes a row with this schema. The row's id is read after
                // InsertWithResult returns, so RecIdList follows the order of CheckerRecord.
                DataRow row = record.NewRow();
                row["fileName"] = FileName;
                row["pagenumber"] = item.pagenumber;
                row["isPass"] = item.isPass ? 1 : 0;
                row["contentType"] = item.contentType;
                row["modelType"] = item.modelType;
                row["because"] = item.because;
                row["checkerSrc"] = item.checkerSrc;
                row["callTime"] = item.callTime;
                row["tagImgAddr"] = item.tagImgAddr;
                row["logId"] = item.id;
                row["json"] = item.json;
                row["errCount"] = item.errCount;
                svr.InsertWithResult("t_checker_record", row);
                pc.RecIdList.Add(ConvertX.ToInt(row["id"]));
            }
        }
        #region Indentify every image

        /// <summary>
        /// A zero width or height means that side is derived from the other. Otherwise the image is
        /// fitted inside the box, scaling by width when the resulting height fits and by height
        /// when it does not. For example, 2000x1000 into 1000x800 gives 1000/2000*1000 = 500 ≤ 800,
        /// so 1000x500. Sizes are truncated to int.
        /// </summary>
        public Bitmap ScaleProportional(Bitmap bitmap, int width, int height)
        {
            float newWidth, newHeight;
            if (width.Equals(0))
            {
                newWidth = (float)height / bitmap.Size.Height * bitmap.Width;
                newHeight = height;
            }
            else if (height.Equals(0))
            {
                newWidth = width;
                newHeight = (float)width / bitmap.Size.Width * bitmap.Height;
            }
            else if ((float)width / bitmap.Size.Width * bitmap.Size.Height <= height)
            {
                newWidth = width;
                newHeight = (float)width / bitmap.Size.Width * bitmap.Height;
            }
            else
            {
                newWidth = (float)height / bitmap.Size.Height * bitmap.Width;
                newHeight = height;
            }

            return ScaleToSize(bitmap, (int)newWidth, (int)newHeight);
        }

        /// <summary>
        /// Returns the same object when the size already matches, and a new bitmap otherwise. A
        /// caller that disposes both the input and the result must allow for them being one object.
        /// </summary>
        public Bitmap ScaleToSize(Bitmap bitmap, int width, int height)
        {
            if (bitmap.Width == width && bitmap.Height == height)
                return bitmap;

            Bitmap bmp = new Bitmap(width, height);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(bitmap, 0, 0, width, height);
            }

            return bmp;
        }

        /// <summary>
        /// Copies the top-left width x height area of img, locked as 24bpp RGB, into a new 8bpp
        /// indexed bitmap with one gray byte per pixel. A size larger than img makes LockBits
        /// throw.
        /// </summary>
        public unsafe Bitmap BWPic(Bitmap img, int width, int height)
        {
            //直接按照黑白图片进行创建  
            Bitmap bmpSrc = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            //锁定Image，因为要操作Image中的颜色 

            BitmapData bmpDataSrc = img.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            //指向Image的首地址 
            byte* pImgSrc = (byte*)(bmpDataSrc.Scan0.ToPointer());

            //锁定bmpSrc，因为要操作bmpSrc中的颜色索引 
            BitmapData bmpDestData = bmpSrc.LockBits(new Rectangle(0, 0, bmpSrc.Width, bmpSrc.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);

            //指向bmpSrc中的首地址 
            byte* pDestImgBytes = (byte*)(bmpDestData.Scan0.ToPointer());

            // Row offsets use each side's own Stride because rows are padded to four bytes. For
            // example, a 3-pixel-wide row holds 9 bytes of color but has Stride 12 in the source
            // and 4 in the destination.
            for (int y = 0; y != bmpDataSrc.Height; y++)
            {
                for (int x = 0; x != bmpDataSrc.Width; x++)
                {
                    //按照灰度转化公式进行转化 
                    float luma = 0.11f * pImgSrc[y * bmpDataSrc.Stride + x * 3]
                                + 0.59f * pImgSrc[y * bmpDataSrc.Stride + x * 3 + 1]
                                + 0.3f * pImgSrc[y * bmpDataSrc.Stride + x * 3 + 2];
                    // 24bpp pixels are stored blue, green, red, so the weights 0.11, 0.59 and 0.3
                    // apply to B, G and R. The weights sum to 1, so white gives about 255, and the
                    // cast drops the fraction.
                    pDestImgBytes[y * bmpDestData.Stride + x] = (byte)luma;
                }
            }

            //解锁  
            img.UnlockBits(bmpDataSrc);
            bmpSrc.UnlockBits(bmpDestData);

            //黑白图片的调色板 
            ColorPalette tempPalette = bmpSrc.Palette;
            // Palette returns a copy, so the entries are changed on it and then assigned back.
            // Index i maps to gray (i,i,i), so each stored byte shows as its own gray level.
            for (int i = 0; i != tempPalette.Entries.Length; i++)
            {
                tempPalette.Entries[i] = Color.FromArgb(i, i, i);
            }

            //为灰度图片设置颜色索引 
            bmpSrc.Palette = tempPalette;

            return bmpSrc;
        }


        #endregion
        #region Baidu Method
        /// <summary>
        /// Posts the page image form-encoded with the clientId header and turns the JSON reply into
        /// CheckerResult entries on pc. An error_msg gives one failed entry, a conclusionType of 1
        /// gives one passing entry, and any other value gives one entry per data item. A blank
        /// imageBase64 sends nothing and adds nothing.
        /// </summary>
        void ToImageCloud(PageContent pc, string filename, int pagenumber, string imageBase64, string tagSavePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(imageBase64))
                {
                    var client = new RestClient(SysVar.apiImageCheckerAddr);
                    client.Timeout = -1;
                    var request = new RestRequest(Method.POST);
                    request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                    request.AddHeader("clientId", SysVar.clientId);
                    request.AddParameter("file", filename);
                    request.AddParameter("pagenumber", pagenumber);
                    request.AddParameter("imageBase64", imageBase64);
                    IRestResponse response = client.Execute(request);
                    // A transport error only sets CheckResult here. The empty or null Content then
                    // leads to an exception on the next line, and the catch replaces CheckResult
                    // with that exception's message.
                    if (response.ErrorException != null)
                    {
                        pc.CheckResult = response.ErrorMessage;
                    }

                    // An empty reply, as when the service could not be reached, is a failed check.
                    BaiduCheckerResult result = JsonConvert.DeserializeObject<BaiduCheckerResult>(response.Content) ?? throw new Exception(response.ErrorMessage ?? (int)response.StatusCode + " " + response.StatusDescription);
                    if (result != null && !string.IsNullOrWhiteSpace(result.error_msg))
                    {
                        pc.CheckResult = result.error_msg;
                        pc.Error = true;
                        var item = new CheckerResult { pagenumber = pagenumber, callTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), checkerSrc = "cloud", contentType = "image", isPass = false, };
                        item.because = result.error_msg;
                        item.json = response.Content;
                        pc.CheckerRecord.Add(item);
                    }
                    else
                    {
                        // Any conclusionType other than 1 marks the page as failed, even when data
                        // is null and no entry is added.
                        if (result.conclusionType != 1)//是否审查都未通过
                        {
                            pc.Error = true;
                            if (result.data != null)
                            {
                                foreach (DataItem item in result.data)
                                {
                                    var checkItem = new CheckerResult { pagenumber = pagenumber, callTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), checkerSrc = "cloud", contentType = "image", isPass = false, };
                                    string result_info = "";
                                    if (item.conclusionType != 1)//是否审查都未通过
                                    {
                                        result_info = "审核结果:";
                                        // Hits are used first, then stars, and otherwise only msg.
                                        // Each hit adds one "[msg--words]" line, and the words
                                        // value is written through its own ToString because
                                        // string.Join receives it as a single object.
                                        if (item.hits != null)
                                        {
                                            foreach (Dictionary<string, object> hit in item.hits)
                                            {
                                                result_info += string.Format("[{0}--{1}]\r\n", item.msg, string.Join(",", hit["words"]));
                                            }
                                        }
                                        else if (item.stars != null)
                                        {
                                            foreach (StarsItem hit in item.stars)
                                            {
                                                result_info += string.Format("[{0}--{1}]\r\n", item.msg, string.Join(",", hit.name));
                                            }
                                        }
                                        else
                                        {
                                            result_info += string.Format("[{0}]\r\n", item.msg);
                                        }
                                        checkItem.isPass = false;
                                        // log_id and errCount come from the whole reply, so every
                                        // entry of one reply shares the same id. errCount equals
                                        // the number of data items; for example, 3 items give
                                        // errCount 3 on each entry.
                                        checkItem.id = result.log_id.ToString();
                                        checkItem.modelType = item.type.ToString();
                                        checkItem.because = result_info;
                                        checkItem.json = response.Content;
                                        checkItem.errCount = result.data.Count;
                                    }
                                    pc.CheckerRecord.Add(checkItem);
                                    // CheckResult is appended to, not replaced. After a passing
                                    // text check on the same page, it reads "OK" followed by these
                                    // lines.
                                    pc.CheckResult += (result_info);
                                }
                            }
                        }
                        else
                        {
                            var checkItem = new CheckerResult { pagenumber = pagenumber, callTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), checkerSrc = "cloud", contentType = "image", isPass = true, };
                            pc.CheckerRecord.Add(checkItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A reply that can't be read or used marks the page and is recorded as a failed check.
                pc.CheckResult = ex.Message;
                pc.Error = true;
                pc.CheckerRecord.Add(new CheckerResult { pagenumber = pagenumber, callTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), checkerSrc = "cloud", contentType = "image", isPass = false, because = ex.Message });
            }
        }

        /// <summary>
        /// Handles the request and reply the same way as ToImageCloud, but sends textBase64 and
        /// records contentType text. The differences: CheckResult becomes "OK" and is cleared on
        /// failure, a passing reply adds no entry, and items whose conclusionType is 1 add no
        /// entry.
        /// </summary>
        void ToTextCloud(PageContent pc, string filename, int pagenumber, string textContent, string tagSavePath)
        {
            try
            {
                // Blank text returns before any request, so the page gets no text entry and
                // CheckResult keeps its earlier value.
                if (string.IsNullOrWhiteSpace(textContent))
                    return;

                var client = new RestClient(SysVar.apiTextCheckerAddr);
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddHeader("clientId", SysVar.clientId);
                request.AddParameter("file", filename);
                request.AddParameter("pagenumber", pagenumber);
                request.AddParameter("textBase64", textContent);
                IRestResponse response = client.Execute(request);
                if (response.ErrorException != null)
                {
                    pc.CheckResult = response.ErrorMessage;
                }

                BaiduCheckerResult result = JsonConvert.DeserializeObject<BaiduCheckerResult>(response.Content) ?? throw new Exception(response.ErrorMessage ?? (int)response.StatusCode + " " + response.StatusDescription);
                if (result != null)
                {
                    if (!string.IsNullOrWhiteSpace(result.error_msg))
                    {
                        pc.CheckResult = result.error_msg;
                        pc.Error = true;
                        var item = new CheckerResult { pagenumber = pagenumber, callTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), checkerSrc = "cloud", contentType = "text", isPass = false };
                        item.because = result.error_msg;
                        item.json = response.Content;
                        pc.CheckerRecord.Add(item);
                        return;
                    }
                    // "OK" survives only when conclusionType is 1. Otherwise it is cleared, so the
                    // item lines below make up the whole text.
                    pc.CheckResult = "OK";

                    if (result.conclusionType != 1)//是否审查都未通过
                    {
                        pc.CheckResult = "";
                        pc.Error = true;
                    }
                    if (result.data != null)
                    {

                        foreach (DataItem item in result.data)
                        {
                            string result_info = "";
                            if (item.conclusionType != 1)//是否审查都未通过
                            {
                                var checkItem = new CheckerResult { pagenumber = pagenumber, callTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), checkerSrc = "cloud", contentType = "text", isPass = false };
                                if (item.conclusionType != 1)//是否审查都未通过
                                {
                                    result_info = "审核结果:";
                                    if (item.hits != null)
                                    {
                                        foreach (Dictionary<string, object> hit in item.hits)
                                        {
                                            result_info += string.Format("[{0}--{1}]\r\n", item.msg, string.Join(",", hit["words"]));
                                        }
                                    }
                                    else if (item.stars != null)
                                    {
                                        foreach (StarsItem hit in item.stars)
                                        {
                                            result_info += string.Format("[{0}--{1}]\r\n", item.msg, string.Join(",", hit.name));
                                        }
                                    }
                                    else
                                    {
                                        result_info += string.Format("[{0}]\r\n", item.msg);
                                    }
                                    checkItem.isPass = false;
                                    checkItem.id = result.log_id.ToString();
                                    checkItem.modelType = item.type.ToString();
                                    checkItem.because = result_info;
                                    checkItem.json = response.Content;
                                    checkItem.errCount = result.data.Count;
                                }
                                pc.CheckerRecord.Add(checkItem);
                            }
                            pc.CheckResult += (result_info);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unreadable reply, overwrites CheckResult with the
                // exception message and records one failed text entry.
                pc.CheckResult = ex.Message;
                pc.Error = true;
                pc.CheckerRecord.Add(new CheckerResult { pagenumber = pagenumber, callTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), checkerSrc = "cloud", contentType = "text", isPass = false, because = ex.Message });
            }
        }

        #endregion
        #region local method
        /// <summary>
        /// Returns the words of excludeWordList found in str, ignoring case, after punctuation
        /// turns into spaces and runs of whitespace shrink to one space. Words made only of letters
        /// and digits must have a space on both sides, while other words may match anywhere. For
        /// example, "a, bar c" becomes "a bar c"; "bar" then matches as " bar ", but "ar" does not.
        /// A blank str, a null or empty list, or any exception returns null.
        /// </summary>
        string[] findstr(string str, ICollection<string> excludeWordList = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(str) || excludeWordList == null || excludeWordList.Count <= 0)
                    return null;
                str = Regex.Replace(str, "[ \\[ \\] \\^ \\-_*×――(^)$%~!@#$…&%￥—+=<>《》!！??？:：•`·、。，；,.;\"‘’“”-]", " ");
                str = new Regex("[\\s]+").Replace(str.Trim(), " ");
                return excludeWordList.Where(s => str.IndexOf(IsNumAndEnCh(s) ? $" {s.Trim()} " : s, StringComparison.OrdinalIgnoreCase) >= 0)?.ToArray();
            }
            catch (Exception){ return null; }
        }
        #endregion
        public class PageStruct
        {
            public PageContent pc;
            public SizeF size;
            public string imgBuff;
        }

        string pattern = @"^[A-Za-z0-9]+$";
        Regex regex;
        /// <summary>
        /// True only for a non-empty run of ASCII letters and digits: "ab12" matches, while "ab 12"
        /// and "" do not.
        /// </summary>
        public bool IsNumAndEnCh(string input) { return regex.IsMatch(input); }







        #region IDisposable Support
        private bool disposedValue = false; 
        #endregion

        /// <summary>
        /// Only suppresses finalization. The Pdfium document is already released at the end of each
        /// Analysis call.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
    /// <summary>
    /// 页面内容
    /// </summary>
    public class PageContent
    {
        /// <summary>
        /// Both lists are created here so the cloud methods and SaveRecords can add to them without
        /// null checks.
        /// </summary>
        public PageContent() { RecIdList = new List<int>(); CheckerRecord = new List<CheckerResult>(); }
        public string SketchMap { get; set; }
        public int CurrentPageNum { get; set; }

        public string TextContent { get; set; }

        /// <summary>
        /// Built up by the cloud checks. It holds an error message, "OK", or appended finding
        /// lines, depending on which checks ran and what they returned.
        /// </summary>
        public string CheckResult { get; set; }

        public List<CheckerResult> CheckerRecord { get; set; }

        public bool Error { get; set; }

        /// <summary>
        /// Ids of the rows SaveRecords inserted for this page, in CheckerRecord order.
        /// </summary>
        public List<int> RecIdList { get; set; }
        
        public string tagImgAddr { get; set; }
    }

    /// <summary>
    /// One finding as SaveRecords stores it. Each field goes to the t_checker_record column of the
    /// same name, except id, which goes to logId.
    /// </summary>
    public class CheckerResult
    {
        public int pagenumber;

        public bool isPass;

        public string contentType;

        public string modelType;

        public string because;

        public string checkerSrc;

        /// <summary>
        /// Local time as a "yyyy-MM-dd HH:mm" string, taken when the entry is made.
        /// </summary>
        public string callTime;

        public string tagImgAddr;

        public string id;

        public string json;

        public int errCount;
    }
}
