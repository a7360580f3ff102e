/*
 * Builds real .xlsx and .xls workbooks with NPOI in a temporary directory and checks ExcelReader
 * against them. Each test writes its own workbook through WriteWorkbook, then checks sheet
 * listing, column reading with and without the header, blank-row filtering, trimming, the text
 * shown for formula and error cells, the missing-sheet error and column-letter conversion. Dispose
 * deletes the directory with everything in it.
 */
using FightScoreboard;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace FightScoreboard.Tests;

public class ExcelReaderTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test, including each theory case, gets
    /// its own directory and never shares a file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("scoreboard-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Sheet 名单: a header row, then Alice/42, a missing row, a row without column A, a blank
    /// name and a padded name; column B ends with formulas whose cached results are a boolean and an
    /// error, and a literal error. A second sheet 其他 is empty.
    /// </summary>
    private string WriteWorkbook(string extension)
    {
        IWorkbook workbook = extension == ".xls" ? new HSSFWorkbook() : new XSSFWorkbook();
        var sheet = workbook.CreateSheet("名单");
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue("选手");
        header.CreateCell(1).SetCellValue("分数");
        var alice = sheet.CreateRow(1);
        alice.CreateCell(0).SetCellValue("Alice");
        alice.CreateCell(1).SetCellValue(42);
        sheet.CreateRow(3).CreateCell(1).SetCellValue(7);
        sheet.CreateRow(4).CreateCell(0).SetCellValue("   ");
        var bob = sheet.CreateRow(5);
        bob.CreateCell(0).SetCellValue(" Bob ");
        bob.CreateCell(1).SetCellFormula("1>0");
        sheet.CreateRow(6).CreateCell(1).SetCellFormula("1/0");
        sheet.CreateRow(7).CreateCell(1).SetCellErrorValue(FormulaError.NA.Code);
        // Computes and stores the results of both formulas, and the expected "True" and "#DIV/0!"
        // are these stored values.
        workbook.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        workbook.CreateSheet("其他");

        var path = Path.Combine(_dir, "roster" + extension);
        using (var stream = File.Create(path)) workbook.Write(stream);
        return path;
    }

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    public void ReadsSheetNamesAndColumns(string extension)
    {
        var path = WriteWorkbook(extension);

        Assert.Equal(new[] { "名单", "其他" }, ExcelReader.GetSheetNames(path));
        // Rows 2 and 3 have no column A cell and row 4 holds only spaces, so they are dropped, and
        // " Bob " comes back trimmed, leaving two names.
        Assert.Equal(new[] { "Alice", "Bob" }, ExcelReader.ReadColumn(path, "名单", 0, skipHeader: true));
        // Rows without a column B cell are skipped rather than returned as empty strings, and the
        // number 42 is read as "42" with no decimal part.
        Assert.Equal(new[] { "分数", "42", "7", "True", "#DIV/0!", "#N/A" }, ExcelReader.ReadColumn(path, "名单", 1, skipHeader: false));
    }

    [Fact]
    public void MissingSheetThrows()
    {
        var path = WriteWorkbook(".xlsx");

        var ex = Assert.Throws<Exception>(() => ExcelReader.ReadColumn(path, "没有", 0, true));
        Assert.Equal("工作表「没有」不存在", ex.Message);
    }

    [Theory]
    [InlineData("Z", 25)]
    [InlineData("AA", 26)]
    [InlineData("ZZ", 701)]
    [InlineData("AAA", 702)]
    public void ConvertsColumnLettersBothWays(string letter, int index)
    {
        Assert.Equal(index, ExcelReader.ColumnLetterToIndex(letter));
        Assert.Equal(letter, ExcelReader.ColumnIndexToLetter(index));
    }
}
