/*
 * Tests image scaling and grayscale conversion, change notification on a style object, lenient
 * value conversion, and reading Excel workbooks into sheets, tables and cell searches. Each test
 * builds its own input in memory or in a temporary file and then checks the exact results. The
 * Excel theory runs once per file format. This shows that the old binary and the newer zipped
 * workbooks must give the same sheets, tables and search results.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using QuadeLia.InspectClient.Libs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace QuadeLia.Tests
{
    public class ToolTests
    {
        [Fact]
        public void ScaleProportional_KeepsAspectWithinTheBox()
        {
            var fc = new FileContent();
            using (var source = new Bitmap(200, 100))
            {
                using (Graphics g = Graphics.FromImage(source)) g.Clear(Color.Red);

                // With one bound set to 0, only the other bound is applied: a width of 100 halves
                // the 200x100 source to 100x50, and so does a height of 50.
                Assert.Equal(new Size(100, 50), fc.ScaleProportional(source, 100, 0).Size);
                Assert.Equal(new Size(100, 50), fc.ScaleProportional(source, 0, 50).Size);
                // The box is a limit, not a target: 100x100 still gives 100x50, because scaling to
                // fill the height would overflow the width.
                Assert.Equal(new Size(100, 50), fc.ScaleProportional(source, 100, 100).Size);
                // The smaller ratio wins: the width allows 400/200 = 2 but the height allows
                // 30/100 = 0.3, so the result is 200*0.3 by 100*0.3 = 60x30.
                Assert.Equal(new Size(60, 30), fc.ScaleProportional(source, 400, 30).Size);
                // When the requested size already matches, the same instance comes back rather
                // than a copy.
                Assert.Same(source, fc.ScaleToSize(source, 200, 100));
                // ScaleToSize ignores the aspect ratio. A 200x100 source becomes 20x40, and the
                // centre pixel stays the fill colour.
                Bitmap stretched = fc.ScaleToSize(source, 20, 40);
                Assert.Equal(new Size(20, 40), stretched.Size);
                Assert.Equal(Color.Red.ToArgb(), stretched.GetPixel(10, 20).ToArgb());
            }
        }

        [Fact]
        public void BWPic_GivesGrayIndexesByLuma()
        {
            // A pure blue and a pure green pixel are used because their brightness differs sharply
            // even though each has one full channel.
            using (var source = new Bitmap(2, 1, PixelFormat.Format24bppRgb))
            {
                source.SetPixel(0, 0, Color.FromArgb(0, 0, 255));
                source.SetPixel(1, 0, Color.FromArgb(0, 255, 0));

                Bitmap gray = new FileContent().BWPic(source, 2, 1);

                // The result is an indexed image, and palette entry 200 is the gray with all three
                // channels at 200.
                Assert.Equal(PixelFormat.Format8bppIndexed, gray.PixelFormat);
                Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), gray.Palette.Entries[200].ToArgb());
                // The index bytes are read straight from locked memory, because GetPixel would
                // give palette colours rather than the stored indexes.
                BitmapData data = gray.LockBits(new Rectangle(0, 0, 2, 1), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
                var indexes = new byte[2];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, indexes, 0, 2);
                gray.UnlockBits(data);
                // Green maps to a far brighter index than blue, so the channels are weighted and
                // not averaged.
                Assert.Equal(new byte[] { 28, 150 }, indexes);
            }
        }

        [Fact]
        public void StyleManague_RaisesChangeOnlyForNewValues()
        {
            var style = new StyleManague();
            var raised = new List<StyleManague>();
            style.OnStyleChange += sender => raised.Add(sender);

            // The default resource path is built from the application's base directory.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory + "style\\default", style.ResPath);
            // Neither assignment raises the event: the colour equals the value the object already
            // holds, and the path is assigned to itself.
            style.BackColor = Color.FromArgb(22, 155, 213);
            style.ResPath = style.ResPath;
            Assert.Empty(raised);
            style.BackColor = Color.Black;
            style.ResPath = "style\\dark";
            // Both real changes raise the event once each, and the sender passed is the object
            // itself.
            Assert.Equal(new[] { style, style }, raised);
        }

        [Fact]
        public void ConvertX_ConvertsOrFallsBack()
        {
            Assert.Equal(12, ConvertX.ToInt("12"));
            // A fractional number becomes an integer: 2.5 gives 2.
            Assert.Equal(2, ConvertX.ToInt(2.5));
            // Text that cannot be parsed returns the supplied fallback, and DBNull returns 0 when
            // no fallback is given.
            Assert.Equal(7, ConvertX.ToInt("x", 7));
            Assert.Equal(0, ConvertX.ToInt(DBNull.Value));
            // A negative value cannot fit an unsigned integer, so -1 falls back to 0.
            Assert.Equal(0u, ConvertX.ToUint(-1));
            Assert.Equal(4u, ConvertX.ToUint("4"));
            Assert.Equal(1.5f, ConvertX.ToFloat("1.5"));
            Assert.Equal(3.5, ConvertX.ToDouble(null, 3.5));
            Assert.Equal(2.25m, ConvertX.ToDecimal("2.25"));
            Assert.Equal(0m, ConvertX.ToDecimal("x"));
            Assert.Equal(new DateTime(2020, 1, 2), ConvertX.ToDateTime("2020-01-02"));
            Assert.Equal(new DateTime(2000, 1, 1), ConvertX.ToDateTime("x", new DateTime(2000, 1, 1)));
            Assert.True(ConvertX.ToBoolean(1));
            // Any nonzero number counts as true, including 300, while a zero long is false.
            Assert.True(ConvertX.ToBoolean(2));
            Assert.False(ConvertX.ToBoolean(0L));
            Assert.True(ConvertX.ToBoolean("TRUE"));
            Assert.True(ConvertX.ToBoolean("yes", true));
            Assert.True(ConvertX.ToBoolean(300));
            Assert.True(ConvertX.ToBoolean(null, true));
            // A value that has no boolean meaning, such as a date, returns the supplied fallback.
            Assert.True(ConvertX.ToBoolean(new DateTime(2020, 1, 2), true));
        }

        [Theory]
        [InlineData("xls")]
        [InlineData("xlsx")]
        public void ExcelOperation_ReadsSheetsCellsAndTables(string extension)
        {
            // The same workbook is built through either the old binary format or the newer zipped
            // format, chosen by the theory's data.
            IWorkbook book = extension == "xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            ISheet stock = book.CreateSheet("Stock");
            IRow header = stock.CreateRow(0);
            header.CreateCell(0).SetCellValue("Name");
            header.CreateCell(1).SetCellValue("Qty");
            header.CreateCell(2).SetCellValue("Name");
            IRow first = stock.CreateRow(1);
            first.CreateCell(0).SetCellValue(" Pen\t");
            first.CreateCell(1).SetCellValue(3);
            // Row 1 holds text wrapped in a space and a tab, a number and a boolean. Row 2 fills
            // only its first cell, so its other cells are missing.
            first.CreateCell(2).SetCellValue(true);
            stock.CreateRow(2).CreateCell(0).SetCellValue("Ink");
            book.CreateSheet("Notes").CreateRow(0).CreateCell(0).SetCellValue("Total");
            // Headers from column B, ended by a missing cell; a text formula and an error below.
            ISheet offset = book.CreateSheet("Offset");
            IRow offsetHeader = offset.CreateRow(0);
            offsetHeader.CreateCell(1).SetCellValue("Item");
            offsetHeader.CreateCell(2).SetCellValue("Note");
            offsetHeader.CreateCell(4).SetCellValue("Gone");
            IRow offsetRow = offset.CreateRow(1);
            offsetRow.CreateCell(1).SetCellValue("pen");
            offsetRow.CreateCell(2).SetCellFormula("\"a\"&\"b\"");
            offsetRow.CreateCell(3).SetCellErrorValue(FormulaError.DIV0.Code);
            // Evaluating the formula stores its cached result "ab" in the file, which the reader
            // later returns.
            book.GetCreationHelper().CreateFormulaEvaluator().EvaluateFormulaCell(offsetRow.GetCell(2));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + extension);
            using (var file = File.Create(path)) book.Write(file);

            Dictionary<string, ISheet> sheets;
            // Another program holding the file open for reading does not stop it being read.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The open stream grants only read sharing. So ReadExcel must open the file for
                // reading alone, or this call fails.
                sheets = ExcelOperation.ReadExcel(path);
            }

            // Sheets are keyed by name in workbook order.
            Assert.Equal(new[] { "Stock", "Notes", "Offset" }, sheets.Keys);
            DataTable table = ExcelOperation.ExportToDataTable(sheets["Stock"], 0);
            // The duplicate header "Name" gets a numeric suffix, which keeps column names unique.
            Assert.Equal(new[] { "Name", "Qty", "Name1" }, table.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
            // Table cells become strings: the tab goes but the leading space stays, the number
            // becomes "3", and the boolean becomes "True".
            Assert.Equal(new object[] { " Pen", "3", "True" }, table.Rows[0].ItemArray);
            // Missing cells become empty strings.
            Assert.Equal(new object[] { "Ink", "", "" }, table.Rows[1].ItemArray);
            DataSet set = ExcelOperation.ExportToDataSet(sheets.Values.ToArray());
            Assert.Equal(new[] { "Stock", "Notes", "Offset" }, set.Tables.Cast<DataTable>().Select(x => x.TableName));
            DataTable shifted = set.Tables["Offset"];
            // Headers start at the first present cell and stop at the first missing one. So "Gone"
            // in column E is dropped, and the error cell in column D lies outside every column.
            Assert.Equal(new[] { "Item", "Note" }, shifted.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
            Assert.Equal(new object[] { "pen", "ab" }, shifted.Rows[0].ItemArray);
            // X is the column index and Y is the row index plus one: "Total" at row 0, column 0
            // gives (0, 1).
            Assert.Equal(new Point(0, 1), ExcelOperation.FindCellValue(sheets.Values.ToArray(), out ISheet found, "Total"));
            Assert.Equal("Notes", found.SheetName);
            // The search text is trimmed, so "Qty " matches the header "Qty" at column 1, row 0.
            Assert.Equal(new Point(1, 1), ExcelOperation.FindCellValue(sheets.Values.ToArray(), out found, "Qty "));
            // A failed search returns Point.Empty and sets the out sheet to null.
            Assert.Equal(Point.Empty, ExcelOperation.FindCellValue(sheets.Values.ToArray(), out found, "None"));
            Assert.Null(found);
            // Unlike the table export, GetCellValue trims both sides and writes booleans in lower
            // case. A null cell gives an empty string.
            Assert.Equal("Pen", ExcelOperation.GetCellValue(first.GetCell(0), CellType.String));
            Assert.Equal("true", ExcelOperation.GetCellValue(first.GetCell(2), CellType.Boolean));
            Assert.Equal("", ExcelOperation.GetCellValue(null, CellType.String));
            ICell formula = sheets["Offset"].GetRow(1).GetCell(2);
            Assert.Equal("ab", ExcelOperation.GetCellValue(formula, formula.CellType));
            // An error cell returns the spreadsheet's error text.
            Assert.Equal("#DIV/0!", ExcelOperation.GetCellValue(sheets["Offset"].GetRow(1).GetCell(3), CellType.Error));
            // The search also matches the cached formula result, found at column 2, row 1.
            Assert.Equal(new Point(2, 2), ExcelOperation.FindCellValue(sheets.Values.ToArray(), out found, "ab"));
            // A path that does not exist raises ApplicationException.
            Assert.Throws<ApplicationException>(() => ExcelOperation.ReadExcel(path + ".missing"));
        }
    }
}
