  using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using NPOI.XSSF.UserModel;

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// Reads spreadsheet files through NPOI and turns sheets into string-column data tables; all
    /// members are static and keep no state.
    /// </summary>
    public class ExcelOperation
    {
        #region 读取excel文件的特定的sheet页全部内容

        /// <summary>
        /// Throws ApplicationException when the path does not exist; the file is opened for reading
        /// only, and shared, so a read-only file or one open in another program can be read.
        /// </summary>
        public static Dictionary<string, ISheet> ReadExcel(string excelFile)
        {
            if (!File.Exists(excelFile))
            {
                throw new ApplicationException(excelFile + "文件不存在或已被删除！");
            }

            using (FileStream fileStream = System.IO.File.Open(excelFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return ReadExcel(fileStream);
            }
        }


        /// <summary>
        /// Takes ownership of the stream and disposes it. Tries the legacy .xls reader first, then
        /// rewinds and tries .xlsx. Sheet names are the keys, so a workbook with two equal names
        /// would make Add throw.
        /// </summary>
        public static Dictionary<string, ISheet> ReadExcel(FileStream fileStream)
        {
            IWorkbook workbook=null;
            Dictionary<string, ISheet> dictionary=new Dictionary<string, ISheet>();
            using (FileStream fs = fileStream)
            {
                // The HSSF reader closes the stream it is given, even when it fails, so each
                // reader gets its own copy of the file.
                MemoryStream ms = new MemoryStream();
                fs.CopyTo(ms);
                try
                {
                    workbook = new HSSFWorkbook(new MemoryStream(ms.ToArray()));
                }
                catch (Exception)
                {
                    workbook = new XSSFWorkbook(new MemoryStream(ms.ToArray()));
                }
            }

            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                ISheet sheet = workbook.GetSheetAt(i);
                if (sheet != null)
                {
                    dictionary.Add(sheet.SheetName, sheet);
                }

            }
            return dictionary;
        }
        #endregion

        #region 导出到datatable

        /// <summary>
        /// Row colRowNum holds the headers, from its first cell on, and data starts on the next
        /// row. A null header row throws here; a non-text header cell throws on StringCellValue.
        /// </summary>
        public static DataTable ExportToDataTable(ISheet sheet, int colRowNum)
        {
            DataTable dt = new DataTable();
            dt.TableName = sheet.SheetName;
            DataRow row;
            IRow cellCountRow = sheet.GetRow(colRowNum);
            int colCount = cellCountRow.LastCellNum;
            for (int j = cellCountRow.FirstCellNum; j < cellCountRow.LastCellNum; j++)
            {
                string item = cellCountRow.GetCell(j)?.StringCellValue;
                if (string.IsNullOrWhiteSpace(item))
                {
                    // The first blank or missing header ends the column list, so later columns are
                    // dropped even if they have headers.
                    colCount = j;
                    break;
                }
                if (!dt.Columns.Contains(item.Trim()))
                {
                    dt.Columns.Add(item.Trim(), typeof(string));
                }
                else
                {
                    // A repeated header takes the first free number: Name1, Name2 and so on.
                    int suffix = 1;
                    while (dt.Columns.Contains(item.Trim() + suffix)) suffix++;
                    dt.Columns.Add(item.Trim() + suffix, typeof(string));
                }
            }
            for (int i = (colRowNum + 1); i < sheet.LastRowNum + 1; i++)
            {
                IRow dataRow = sheet.GetRow(i);//EXCEL内容第一行开始循环
                if (dataRow != null)
                {
                    row = dt.NewRow();
                    // Cells are read from the header row's first column, so column j of the table
                    // is sheet column FirstCellNum + j.
                    for (int j = 0; j < colCount - cellCountRow.FirstCellNum; j++)//EXCEL列数循环
                    {
                        ICell cell = dataRow.GetCell(cellCountRow.FirstCellNum + j);
                        if (cell == null)
                        {
                            // Blank, error and unknown cells leave the field DBNull, whereas
                            // missing cells get "".
                            row[j] = "";
                            continue;
                        }
                        //以下代码判断EXCEL内容是什么类型，我这里支持字符串，时间，数值，布尔型，如果没有找到你想要的类型，你可以自行增加。
                        switch (cell.CellType)
                        {
                            case CellType.Blank:
                                break;
                            case CellType.Boolean:
                                row[j] = cell.BooleanCellValue;
                                break;
                            case CellType.Error:
                                break;
                            case CellType.Formula:
                                row[j] = GetCellValue(cell, cell.CachedFormulaResultType);
                                break;
                            case CellType.Numeric:
                                if (DateUtil.IsCellDateFormatted(cell))
                                {
                                    row[j] = cell.DateCellValue;
                                }
                                else
                                {
                                    row[j] = cell.NumericCellValue;
                                }
                                break;
                            case CellType.String:
                                // Only line breaks and tabs are trimmed here; spaces are kept,
                                // unlike GetCellValue.
                                row[j] = cell.StringCellValue.Trim('\n', '\r','\t');
                                break;
                            case CellType.Unknown:
                                break;
                        }
                    }
                    dt.Rows.Add(row);
                }
            }
            return dt;
        }
        #endregion
        #region 导出到dataset

        /// <summary>
        /// Every sheet uses row 0 as its header row. Tables take sheet names, so equal names would
        /// clash in the DataSet.
        /// </summary>
        public static DataSet ExportToDataSet(ISheet[] sheets)
        {
            DataSet ds = new DataSet();
            foreach (ISheet item in sheets)
            {
                ds.Tables.Add(ExportToDataTable(item, 0));
            }
            return ds;
        }

        #endregion
        #region 根据工作表得到一个excel并指定列名称
        /// <summary>
        /// 指定列名称查找Excel值。返回行列。默认查找到的第一个值
        /// </summary>
        /// <param name="sheets">查找表</param>
        /// <param name="mainSheet">返回的工作表</param>
        /// <param name="findValue">查找的列名称</param>
        /// <returns></returns>
        public static Point FindCellValue(ISheet[] sheets, out ISheet mainSheet, string findValue)
        {
            // Matching compares trimmed text exactly and is case-sensitive; sheets and rows are
            // scanned in order and the first hit wins.
            findValue = findValue.Trim();
            Point tmpPoint = Point.Empty;
            mainSheet = null;
            foreach (ISheet sheet in sheets)
            {
                //遍历行
                for (int i = 0; i <= sheet.LastRowNum; i++) //从第一行开始
                {
                    IRow tmpRow = sheet.GetRow(i);
                    if (tmpRow == null) continue;

                    //遍历列
                    for (int j = 0; j < tmpRow.LastCellNum; j++)
                    {
                        ICell tmpCell = tmpRow.GetCell(j);
                        if (tmpCell == null) continue;
                        if (GetCellValue(tmpCell, tmpCell.CellType).Trim() == findValue)
                        {
                            mainSheet = sheet;
                            // Y is one past the matched row, so it points at the row below the
                            // header; X stays zero-based. A header in A1 gives (0, 1).
                            tmpPoint.Y = i + 1;
                            tmpPoint.X = j;
                            return tmpPoint;
                        }
                    }
                }
            }
            // Point.Empty with a null mainSheet means not found, but a hit at column 0 of a row
            // before the first also cannot occur, so Y of 0 signals failure.
            return tmpPoint;
        }
        #endregion

        #region 得到Excel单元格的显示值
        /// <summary>
        /// 得到Excel单元格的显示值
        /// </summary>
        public static string GetCellValue(ICell cell, CellType cellType)
        {
            if (cell == null) return "";
            switch (cellType)
            {
                case CellType.String: //STRING:     
                    return cell.StringCellValue.Trim();
                case CellType.Numeric: //NUMBER：      
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        // Date text follows the current culture's format.
                        return cell.DateCellValue.ToString().Trim('\n', '\r','\t');
                    }
                    return cell.NumericCellValue.ToString().Trim('\n', '\r', '\t');
                case CellType.Boolean: 
                    return cell.BooleanCellValue ?  "true":"false"; 
                case CellType.Blank:
                    return "";
                case CellType.Error: //ERROR:    
                    return FormulaError.ForInt(cell.ErrorCellValue).String;
                case CellType.Formula: //FORMULA:     
                    // A formula cell shows its cached result, of whatever type.
                    return GetCellValue(cell, cell.CachedFormulaResultType);
                default:
                    return "";
            }
        }
        #endregion
    }
