// Replacement for the PdfiumViewer library, which is not served here: only the members the
// program calls, doing the real work on the served native PDFium (bblanchon.PDFium.Linux).
// Text offsets are character offsets in the text GetPdfText returns for a page; bounds are in PDF
// page space: points, Y growing upward, Y the bottom edge.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumViewer
{
    public struct PdfTextSpan
    {
        public PdfTextSpan(int page, int offset, int length)
        {
            Page = page;
            Offset = offset;
            Length = length;
        }

        public int Page { get; }
        public int Offset { get; }
        public int Length { get; }
    }

    public class PdfMatch
    {
        public PdfMatch(string text, PdfTextSpan textSpan, int page)
        {
            Text = text;
            TextSpan = textSpan;
            Page = page;
        }

        public string Text { get; }
        public PdfTextSpan TextSpan { get; }
        public int Page { get; }
    }

    public class PdfMatches
    {
        public PdfMatches(IList<PdfMatch> items)
        {
            Items = items;
        }

        public IList<PdfMatch> Items { get; }
    }

    public class PdfRectangle
    {
        public PdfRectangle(int page, RectangleF bounds)
        {
            Page = page;
            Bounds = bounds;
        }

        public int Page { get; }
        public RectangleF Bounds { get; }
    }

    public class PdfDocument : IDisposable
    {
        static readonly object sync = new object();
        static bool initialized;
        IntPtr document;

        PdfDocument(IntPtr document)
        {
            this.document = document;
        }

        /// <summary>
        /// If PDFium cannot open the file, this stub throws an IOException that carries PDFium's
        /// error number, unlike PdfiumViewer, which throws its own PdfException.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("PDF file not found", path);
            lock (sync)
            {
                if (!initialized)
                {
                    Native.FPDF_InitLibrary();
                    initialized = true;
                }
                IntPtr handle = Native.FPDF_LoadDocument(Encoding.UTF8.GetBytes(path + "\0"), null);
                if (handle == IntPtr.Zero)
                    throw new IOException("PDFium could not load " + path + " (error " + Native.FPDF_GetLastError() + ")");
                return new PdfDocument(handle);
            }
        }

        public int PageCount
        {
            get { lock (sync) return Native.FPDF_GetPageCount(Handle); }
        }

        IntPtr Handle
        {
            get
            {
                if (document == IntPtr.Zero)
                    throw new ObjectDisposedException(nameof(PdfDocument));
                return document;
            }
        }

        T WithTextPage<T>(int page, Func<IntPtr, T> action)
        {
            lock (sync)
            {
                IntPtr pageHandle = Native.FPDF_LoadPage(Handle, page);
                if (pageHandle == IntPtr.Zero)
                    throw new ArgumentOutOfRangeException(nameof(page));
                IntPtr textPage = Native.FPDFText_LoadPage(pageHandle);
                try
                {
                    return action(textPage);
                }
                finally
                {
                    Native.FPDFText_ClosePage(textPage);
                    Native.FPDF_ClosePage(pageHandle);
                }
            }
        }

        public string GetPdfText(int page)
        {
            return WithTextPage(page, textPage =>
            {
                int count = Native.FPDFText_CountChars(textPage);
                if (count <= 0)
                    return "";
                var buffer = new char[count + 1];
                int written = Native.FPDFText_GetText(textPage, 0, count, buffer);
                return new string(buffer, 0, Math.Max(0, Math.Min(count, written - 1)));
            });
        }

        /// <summary>
        /// This stub finds matches by an ordinal or ordinal ignore-case scan of GetPdfText's text,
        /// and overlapping hits are all kept, so "aa" in "aaa" gives two. A whole word here means
        /// no letter or digit on either side. PdfiumViewer instead runs PDFium's own
        /// FPDFText_FindStart search with its match-case and whole-word flags.
        /// </summary>
        public PdfMatches Search(string text, bool matchCase, bool wholeWord, int page)
        {
            var items = new List<PdfMatch>();
            string pageText = GetPdfText(page);
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int at = string.IsNullOrEmpty(text) ? -1 : pageText.IndexOf(text, comparison); at >= 0; at = pageText.IndexOf(text, at + 1, comparison))
            {
                bool startsWord = at == 0 || !char.IsLetterOrDigit(pageText[at - 1]);
                bool endsWord = at + text.Length == pageText.Length || !char.IsLetterOrDigit(pageText[at + text.Length]);
                if (!wholeWord || (startsWord && endsWord))
                    items.Add(new PdfMatch(pageText.Substring(at, text.Length), new PdfTextSpan(page, at, text.Length), page));
            }
            return new PdfMatches(items);
        }

        public IList<PdfRectangle> GetTextBounds(PdfTextSpan textSpan)
        {
            return WithTextPage(textSpan.Page, textPage =>
            {
                var result = new List<PdfRectangle>();
                int count = Native.FPDFText_CountRects(textPage, textSpan.Offset, textSpan.Length);
                for (int i = 0; i < count; i++)
                {
                    double left, top, right, bottom;
                    if (Native.FPDFText_GetRect(textPage, i, out left, out top, out right, out bottom))
                        result.Add(new PdfRectangle(textSpan.Page, new RectangleF((float)left, (float)bottom, (float)(right - left), (float)(top - bottom))));
                }
                return result;
            });
        }

        public Image Render(int page, float dpiX, float dpiY, bool forPrinting)
        {
            lock (sync)
            {
                IntPtr pageHandle = Native.FPDF_LoadPage(Handle, page);
                if (pageHandle == IntPtr.Zero)
                    throw new ArgumentOutOfRangeException(nameof(page));
                try
                {
                    int width = Math.Max(1, (int)Math.Round(Native.FPDF_GetPageWidthF(pageHandle) * dpiX / 72));
                    int height = Math.Max(1, (int)Math.Round(Native.FPDF_GetPageHeightF(pageHandle) * dpiY / 72));
                    var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try
                    {
                        IntPtr native = Native.FPDFBitmap_CreateEx(width, height, 4 /* BGRA */, data.Scan0, data.Stride);
                        Native.FPDFBitmap_FillRect(native, 0, 0, width, height, 0xFFFFFFFF);
                        Native.FPDF_RenderPageBitmap(native, pageHandle, 0, 0, width, height, 0, forPrinting ? 0x801 : 0x01);
                        Native.FPDFBitmap_Destroy(native);
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                    bitmap.SetResolution(dpiX, dpiY);
                    return bitmap;
                }
                finally
                {
                    Native.FPDF_ClosePage(pageHandle);
                }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (document != IntPtr.Zero)
                {
                    Native.FPDF_CloseDocument(document);
                    document = IntPtr.Zero;
                }
            }
        }

        static class Native
        {
            const string Lib = "pdfium";

            [DllImport(Lib)] public static extern void FPDF_InitLibrary();
            [DllImport(Lib)] public static extern IntPtr FPDF_LoadDocument(byte[] path, string password);
            [DllImport(Lib)] public static extern uint FPDF_GetLastError();
            [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
            [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
            [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
            [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
            [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(IntPtr page);
            [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(IntPtr page);
            [DllImport(Lib)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
            [DllImport(Lib)] public static extern void FPDFText_ClosePage(IntPtr textPage);
            [DllImport(Lib)] public static extern int FPDFText_CountChars(IntPtr textPage);
            [DllImport(Lib, CharSet = CharSet.Unicode)] public static extern int FPDFText_GetText(IntPtr textPage, int start, int count, [Out] char[] result);
            [DllImport(Lib)] public static extern int FPDFText_CountRects(IntPtr textPage, int start, int count);
            [DllImport(Lib)] public static extern bool FPDFText_GetRect(IntPtr textPage, int index, out double left, out double top, out double right, out double bottom);
            [DllImport(Lib)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
            [DllImport(Lib)] public static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
            [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
            [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        }
    }
}
