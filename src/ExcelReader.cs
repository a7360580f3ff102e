using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace FightScoreboard;

/// <summary>
/// Excel 读取器（使用 NPOI）
/// 支持 .xlsx 和 .xls
/// </summary>
public static class ExcelReader
{
    /// <summary>共享打开: 允许其他程序/Excel 同时打开并读写该文件,此处只解析,不锁在独占模式</summary>
    private static FileStream OpenShared(string filePath)
        => new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    /// <summary>打开文件并带重试: 极少数环境(安全软件/杀毒实时扫描)仍可能短暂占用文件时,每次等 300ms, 最多尝试 3 次</summary>
    private static FileStream OpenWithRetry(string filePath)
    {
        int attempts = 0;
        while (true)
        {
            try
            {
                // A missing file or folder is passed on as it is. For any other IOException the
                // filter increments the count, so the first two wait 300 ms and retry, and the third
                // falls to the last catch. The order of the catch clauses matters.
                return OpenShared(filePath);
            }
            catch (IOException ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                throw;
            }
            catch (IOException) when (++attempts < 3)
            {
                System.Threading.Thread.Sleep(300);
            }
            catch (IOException)
            {
                throw new IOException($"文件正被其他程序占用，请关闭 Excel/WPS 后重试：\n{filePath}");
            }
        }
    }

    /// <summary>
    /// 读取文件的所有 Sheet 名称
    /// </summary>
    public static List<string> GetSheetNames(string filePath)
    {
        using var stream = OpenWithRetry(filePath);
        // Any name not ending in .xls is opened as an OOXML workbook, so .xlsx and .xlsm both take
        // the XSSF path.
        var workbook = !filePath.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)
            ? (IWorkbook)new XSSFWorkbook(stream, false)
            : new HSSFWorkbook(stream);

        var names = new List<string>();
        for (int i = 0; i < workbook.NumberOfSheets; i++)
            names.Add(workbook.GetSheetName(i));
        return names;
    }

    /// <summary>
    /// 读取指定 Sheet 下指定列的完整数据（跳过空单元格）
    /// 列直接用 0-based 下标（A=0, B=1, ...）
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <param name="sheetName">Sheet 名称</param>
    /// <param name="columnIndex">列下标（0-based，A=0）</param>
    /// <param name="skipHeader">是否跳过第一行表头</param>
    public static List<string> ReadColumn(string filePath, string sheetName, int columnIndex, bool skipHeader)
    {
        using var stream = OpenWithRetry(filePath);  // 共享读，允许同时读写

        IWorkbook workbook = !filePath.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)
            ? new XSSFWorkbook(stream, false)
            : new HSSFWorkbook(stream);

        var sheet = workbook.GetSheet(sheetName);
        if (sheet == null)
            throw new Exception($"工作表「{sheetName}」不存在");

        var results = new List<string>();
        int startRow = skipHeader ? 1 : 0;

        // LastRowNum is a 0-based inclusive index. Missing rows, missing cells and blank text are
        // skipped, so positions in the result do not map to row numbers.
        for (int r = startRow; r <= sheet.LastRowNum; r++)
        {
            var row = sheet.GetRow(r);
            if (row == null) continue;

            var cell = row.GetCell(columnIndex);
            if (cell == null) continue;

            string text = GetCellText(cell);
            if (!string.IsNullOrWhiteSpace(text))
                results.Add(text.Trim());
        }

        return results;
    }

    private static string GetCellText(ICell cell)
    {
        // Numbers and dates are formatted with the current culture.
        return cell.CellType switch
        {
            CellType.Numeric => DateUtil.IsCellDateFormatted(cell)
                ? cell.DateCellValue.ToString() ?? ""
                : cell.NumericCellValue.ToString(),
            CellType.Boolean => cell.BooleanCellValue.ToString(),
            CellType.Formula => cell.CachedFormulaResultType switch
            {
                CellType.String => cell.StringCellValue ?? "",
                CellType.Boolean => cell.BooleanCellValue.ToString(),
                CellType.Error => FormulaError.ForInt(cell.ErrorCellValue).String,
                _ => cell.NumericCellValue.ToString()
            },
            CellType.Error => FormulaError.ForInt(cell.ErrorCellValue).String,
            _ => cell.StringCellValue ?? ""
        };
    }

    /// <summary>
    /// 将列字母（A, B, ... AA, AB...）转换为 0-based 下标
    /// 例如: A=0, B=1, Z=25, AA=26
    /// </summary>
    public static int ColumnLetterToIndex(string letter)
    {
        // Non-letters are ignored, so "A1" gives 0, and a string with no letters gives -1.
        // Example: AB = 1*26 + 2 = 28, minus 1 gives 27.
        int result = 0;
        string upper = letter.ToUpper();
        for (int i = 0; i < upper.Length; i++)
        {
            char c = upper[i];
            if (c >= 'A' && c <= 'Z')
                result = result * 26 + (c - 'A' + 1);
        }
        return result - 1; // 转为 0-based
    }

    /// <summary>
    /// 将 0-based 下标转换为列字母
    /// 例如: 0=A, 1=B, 26=AA
    /// </summary>
    public static string ColumnIndexToLetter(int index)
    {
        // This is bijective base 26, which is why n is decremented before each digit. Example for
        // 27: n=28, then 27%26=1 gives B, then n=1 gives A, so the result is AB. A negative index
        // yields an empty string.
        int n = index + 1;
        string result = "";
        while (n > 0)
        {
            n--;
            result = (char)('A' + n % 26) + result;
            n /= 26;
        }
        return result;
    }
}
