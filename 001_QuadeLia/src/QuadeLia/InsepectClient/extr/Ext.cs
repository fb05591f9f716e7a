/*
 * Works out a reading order for the text of one PDF page. GetContentX searches the page for each
 * piece of the given text to get its position and character offset. GetTextRegion groups
 * consecutive pieces into regions by their vertical gap. SortByPageContent drops one region with Y
 * below 20, then repeatedly uses GetLeftRegion to pick the next region and emits region texts in
 * an order set by left edges and vertical distance. ContentX and TextRegion carry positions
 * between these steps; BoxItem is a plain holder of index, name, error flag, progress and tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfiumViewer;
namespace QuadeLia.InsepectClient.extr
{
    /// <summary>
    /// One located text piece: its text, the position taken from the first bound of its match, and
    /// its character offset in the page text.
    /// </summary>
    class ContentX
    {
        public string Text { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Wide { get; set; }
        public float High { get; set; }
        /// <summary>
        /// Character offset of the search match in the page text; GetContentX uses it to skip
        /// occurrences already claimed by an earlier identical piece.
        /// </summary>
        public int Offset { get; set; }
        public override string ToString()
        {
            return Text;
        }
    }
    /// <summary>
    /// Group of pieces put together by GetTextRegion; its bounding values are recomputed from
    /// Contents on every read, and Min/Max throw when Contents is empty.
    /// </summary>
    class TextRegion
    {
        /// <summary>
        /// 内容集
        /// </summary>
        List<ContentX> _contents = new List<ContentX>();
        /// <summary>
        /// 内容集
        /// </summary>
        public List<ContentX> Contents
        {
            get { return _contents; }
        }
        /// <summary>
        /// 区域范围
        /// </summary>
        public System.Drawing.RectangleF Rectangle
        {
            get
            {
                // Example: pieces at X=50,Wide=100 and X=60,Wide=200 give X=50 and Width=210,
                // since the right edge is max(150,260).
                var x1 = Contents.Min(x => x.X);
                var x2 = Contents.Max(x => x.X + x.Wide);

                // Y is the largest piece Y and the height runs to the smallest top edge Y+High;
                // one piece Y=700,High=10 gives Y=700,Height=10, while two pieces Y=700 and Y=690,
                // both High=10, give Y=700,Height=0.
                var y1 = Contents.Max(x => x.Y);

                var y2 = Contents.Min(x => x.Y + x.High);

                return new System.Drawing.RectangleF(x1, y1, x2 - x1, y2 - y1);
            }
        }

        /// <summary>
        /// 行高度
        /// </summary>
        public float LineHeight
        {
            get
            {
                var y1 = Contents.Max(x => x.Y);
                var y2 = Contents.Min(x => x.Y + x.High);
                // Divides that span by the piece count; one piece Y=700,High=12 gives 12.
                return (y2 - y1) / (_contents.Count == 0 ? 1 : _contents.Count);
            }
        }
        public override string ToString()
        {
            // Pieces are listed by descending Y, one Text per line.
            var lines = _contents.OrderByDescending(x => x.Y);
            return string.Join("\r\n", lines);
        }

    }
    class BoxItem
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool Error { get; set; }
        public int Process { get; set; }
        public object Tag { get; set; }
    }
    class Ext
    {

        /// <summary>
        /// 获取文件的内容信息
        /// </summary>
        public static List<ContentX> GetContentX(PdfDocument doc, string str, int pageNum)
        {
            List<ContentX> infolist = new List<ContentX>();
            foreach (var item in str.Split("\r\n".ToArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Replace("\uFFFE", "\r\n").Split("\r\n".ToArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    // Case-sensitive search, not whole-word, limited to the given page.
                    var matches = doc.Search(part, true, false, pageNum);
                    if (matches.Items.Count > 1)
                    {
                        // With several matches, the first one not yet claimed is taken; a match is
                        // claimed when an earlier piece containing the same trimmed text has that
                        // text starting at the match offset. Example: "Total" found at offsets 10
                        // and 50 is placed at 10 the first time, and a second "Total" line skips
                        // 10 and lands at 50. When every match is claimed, the piece is dropped.
                        if (matches.Items.Any(x => { return !infolist.Any(y => (y.Offset + y.Text.IndexOf(part.Trim()) == x.TextSpan.Offset) && y.Text.Contains(part.Trim())); }))
                        {
                            var match = matches.Items.First(x => { return !infolist.Any(y => (y.Offset + y.Text.IndexOf(part.Trim()) == x.TextSpan.Offset) && y.Text.Contains(part.Trim())); });
                            // Here position and size come from the first bound of the match only.
                            var bounds = doc.GetTextBounds(new PdfTextSpan(pageNum, match.TextSpan.Offset, match.TextSpan.Length));

                            infolist.Add(new ContentX()
                            {
                                Text = part.Replace('\uFFFE', ' '),
                                X = bounds[0].Bounds.X,
                                Y = bounds[0].Bounds.Y,
                                Wide = bounds[0].Bounds.Width,
                                High = bounds[0].Bounds.Height,
                                Offset = match.TextSpan.Offset
                            });
                        }

                    }
                    else if (matches.Items.Count == 1)
                    {
                        // With exactly one match, Wide is the summed width of all its bounds; a piece
                        // the page search does not find is dropped.
                        var bounds = doc.GetTextBounds(new PdfTextSpan(pageNum, matches.Items[0].TextSpan.Offset, matches.Items[0].TextSpan.Length));
                        infolist.Add(new ContentX()
                        {
                            Text = part.Replace('\uFFFE', ' '),
                            X = bounds[0].Bounds.X,
                            Y = bounds[0].Bounds.Y,
                            Wide = bounds.Sum(x => x.Bounds.Width),
                            High = bounds.Min(x => x.Bounds.Height),
                            Offset= matches.Items[0].TextSpan.Offset
                        });
                    }

                }
            }
            return infolist;
        }
        /// <summary>
        /// 划分区域
        /// </summary>
        public static List<TextRegion> GetTextRegion(ContentX[] srcContext)
        {
            List<TextRegion> tr = new List<TextRegion>();

            // An empty input makes First throw InvalidOperationException; pieces are consumed in
            // their given order, not sorted.
            List<ContentX> contextlist = srcContext.ToList();
            ContentX last = contextlist.First();
            TextRegion region = new TextRegion();
            region.Contents.Add(last);
            tr.Add(region);
            contextlist.Remove(last);
            while (contextlist.Count > 0)
            {
                ContentX next = contextlist.First();

                // A piece joins the current region when its Y is smaller than the previous piece's
                // and the gap from the previous top edge (Y+High) to its Y is under 2.5 times the
                // larger height. Example: previous Y=700,High=10 and next Y=690 give |710-690|=20
                // < 25, so it joins; next Y=670 gives 40 and starts a new region.
                if (Math.Abs(last.Y + last.High - next.Y) < Math.Abs(Math.Max(next.High, last.High)) * 2.5f && last.Y > next.Y)
                {
                    last = next;
                    region.Contents.Add(next);
                    contextlist.Remove(next);
                }
                else
                {
                    region = new TextRegion();
                    region.Contents.Add(next);
                    tr.Add(region);
                    contextlist.Remove(next);
                    last = next;
                }
            }
            // Regions come back sorted by descending Rectangle.Y, the order in which GetLeftRegion
            // later scans them.
            return tr.OrderByDescending(x => x.Rectangle.Y).ToList();
        }
        /// <summary>
        /// 对当前正文排序
        /// </summary>
        public static string SortByPageContent(PdfDocument page,string docText, int index)
        {
    
            var str = docText;
            // Empty or whitespace text returns an empty string without touching the document.
            if (!string.IsNullOrWhiteSpace(str))
            {
                List<ContentX> infolist = GetContentX(page,str, index);
                List<string> ls = new List<string>();
                List<TextRegion> trs = GetTextRegion(infolist.ToArray());
                // Only the first region with Y below 20 is removed; any others stay.
                if (trs.Any(x => x.Rectangle.Y < 20))
                {
                    trs.Remove(trs.First(x => x.Rectangle.Y < 20));
                }
                // tx is the region waiting to be emitted; it is removed from trs at the top of
                // each pass, so the loop runs while any region other than tx remains.
                TextRegion tx = GetLeftRegion(trs.ToArray());
                while (trs.Count > (trs.Contains(tx) ? 1 : 0))
                {
                    trs.Remove(tx);
                    TextRegion tx2 = GetLeftRegion(trs.ToArray());

                    // When the next picked region lies more than 2.5 of its line heights away
                    // vertically, tx is emitted and tx2 becomes current; e.g. Y 700 against 650
                    // with LineHeight 12 differs by 50 > 30.
                    if (Math.Abs(tx.Rectangle.Y - tx2.Rectangle.Y) > Math.Abs(tx2.LineHeight) * 2.5f)
                    {
                        ls.Add(tx.ToString());
                        tx = tx2;
                    }
                    else
                    {
                        // Otherwise the two sit at about the same height and the one further left
                        // is emitted first; when tx2 is emitted, tx stays current for the next
                        // pass.
                        if (tx2.Rectangle.X < tx.Rectangle.X)
                        {
                            ls.Add(tx2.ToString());
                            trs.Remove(tx2);
                        }
                        if (tx2.Rectangle.X >= tx.Rectangle.X)
                        {
                            ls.Add(tx.ToString());
                            trs.Remove(tx);
                            tx = tx2;
                        }

                    }


                }
                // tx is null only when no region was left after the Y<20 removal; otherwise the
                // last current region is emitted here.
                if (tx != null)
                {
                    ls.Add(tx.ToString());
                }
                // Region texts are joined with CR LF; each region's own lines are already
                // separated the same way.
                return string.Join("\r\n", ls);
            }
            return "";
        }
        /// <summary>
        /// 获取左上区域
        /// </summary>
        private static TextRegion GetLeftRegion(TextRegion[] regions)
        {
            // Returns null for an empty array; otherwise the region with the smallest X supplies
            // the right edge used below.
            if (regions.Length > 0)
            {
                TextRegion tRegion = regions.OrderBy(x => x.Rectangle.X).First();
                // The first region in the array starting left of the left-most region's right edge
                // is returned.
                float rightEdge = tRegion.Rectangle.X + tRegion.Rectangle.Width;
                // Example in Y-descending order A(X=300), B(X=50,Width=200), C(X=60): the right
                // edge is 250, A is passed over and B is returned before C.
                foreach (TextRegion tr in regions)
                {
                    if (tr == tRegion)
                    {
                        return tr;
                    }
                    if (tr.Rectangle.X < rightEdge)
                    {

                        return tr;
                    }
                }
                return regions.First();
            }
            else
            {
                return null;
            }
        }

    }
}
