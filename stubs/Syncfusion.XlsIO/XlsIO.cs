// Stand-in for the Syncfusion.XlsIO spreadsheet package (not served here), written from the app's
// DocumentGenerator: the engine, workbook, worksheet, range and style members it calls, handing
// on to ClosedXML, so a real .xlsx is written.
using ClosedXML.Excel;

namespace Syncfusion.XlsIO;

public enum ExcelVersion { Xlsx }
public enum ExcelHAlign { HAlignLeft, HAlignRight }
public enum ExcelVAlign { VAlignTop, VAlignCenter }
public enum ExcelHyperLinkType { Url }
public enum ExcelBordersIndex { EdgeLeft, EdgeTop, EdgeRight, EdgeBottom }
public enum ExcelLineStyle { Thin, Medium }
public enum ExcelKnownColors { Black, White, Grey_25_percent }

public sealed class ExcelEngine : IDisposable
{
    readonly ExcelApplication _excel = new();

    public IApplication Excel => _excel;

    public void Dispose()
    {
        foreach (var workbook in _excel.Workbooks.Made)
            workbook.Dispose();
    }
}

public interface IApplication
{
    ExcelVersion DefaultVersion { get; set; }
    WorkbookCollection Workbooks { get; }
}

sealed class ExcelApplication : IApplication
{
    public ExcelVersion DefaultVersion { get; set; }
    public WorkbookCollection Workbooks { get; } = new();
}

public sealed class WorkbookCollection
{
    internal readonly List<XLWorkbook> Made = [];

    /// <summary>A new workbook holding the given number of empty sheets.</summary>
    public IWorkbook Create(int sheetCount)
    {
        var workbook = new XLWorkbook();
        Made.Add(workbook);
        for (int i = 1; i <= sheetCount; i++)
            workbook.AddWorksheet($"Sheet{i}");
        return new Workbook(workbook);
    }
}

public interface IWorkbook
{
    IReadOnlyList<IWorksheet> Worksheets { get; }
    void SaveAs(Stream stream);
}

sealed class Workbook(XLWorkbook workbook) : IWorkbook
{
    public IReadOnlyList<IWorksheet> Worksheets { get; } = workbook.Worksheets.Select(s => (IWorksheet)new Worksheet(s)).ToList();
    public void SaveAs(Stream stream) => workbook.SaveAs(stream);
}

public interface IWorksheet
{
    bool IsGridLinesVisible { set; }
    RangeIndexer Range { get; }
    PictureCollection Pictures { get; }
    HyperLinkCollection HyperLinks { get; }
}

sealed class Worksheet(IXLWorksheet sheet) : IWorksheet
{
    /// <summary>
    /// Write-only here, whereas the library's IsGridLinesVisible can also be read.
    /// </summary>
    public bool IsGridLinesVisible { set => sheet.ShowGridLines = value; }
    public RangeIndexer Range { get; } = new(sheet);
    public PictureCollection Pictures { get; } = new(sheet);
    public HyperLinkCollection HyperLinks { get; } = new();
}

/// <summary>Ranges by address ("B1", "A3:A5") or by 1-based row and column.</summary>
public sealed class RangeIndexer(IXLWorksheet sheet)
{
    public IRange this[string address] => new CellRange(sheet.Range(address));
    public IRange this[int row, int column] => this[row, column, row, column];
    public IRange this[int row, int column, int lastRow, int lastColumn] => new CellRange(sheet.Range(row, column, lastRow, lastColumn));
}

public sealed class PictureCollection(IXLWorksheet sheet)
{
    public void AddPicture(int row, int column, Stream image, int width, int height) =>
        sheet.AddPicture(image).MoveTo(sheet.Cell(row, column)).WithSize(width, height);
}

public sealed class HyperLinkCollection
{
    public HyperLink Add(IRange range) => new(((CellRange)range).XL.FirstCell());
}

/// <summary>A link on a cell; the cell shows TextToDisplay.</summary>
public sealed class HyperLink(IXLCell cell)
{
    readonly XLHyperlink _link = cell.CreateHyperlink();

    public ExcelHyperLinkType Type { get; set; }
    /// <summary>
    /// Type is stored but never read. Address must parse as an absolute Uri, or the setter throws;
    /// the library keeps the address string as given.
    /// </summary>
    public string Address { set => _link.ExternalAddress = new Uri(value); }
    public string ScreenTip { set => _link.Tooltip = value; }
    public string TextToDisplay { set => cell.Value = value; }
}

public interface IRange
{
    string? Text { set; }
    CellStyle CellStyle { get; }
    RichText RichText { get; }
    void Merge();
    void AutofitRows();
    void AutofitColumns();
    void Activate();
}

sealed class CellRange(IXLRange range) : IRange
{
    internal IXLRange XL => range;

    /// <summary>
    /// Write-only here, whereas the library's range Text can also be read back.
    /// </summary>
    public string? Text { set => range.Value = value; }
    public CellStyle CellStyle { get; } = new(range);
    public RichText RichText { get; } = new(range);
    public void Merge() => range.Merge();
    public void AutofitRows() => range.Worksheet.Rows(range.FirstRow().RowNumber(), range.LastRow().RowNumber()).AdjustToContents();
    public void AutofitColumns() =>
        range.Worksheet.Columns(range.FirstColumn().ColumnNumber(), range.LastColumn().ColumnNumber()).AdjustToContents(range.FirstRow().RowNumber(), range.LastRow().RowNumber());
    public void Activate() => range.FirstCell().SetActive();
}

/// <summary>The text of a range's first cell.</summary>
public sealed class RichText(IXLRange range)
{
    public string? Text { set => range.FirstCell().Value = value; }
}

public sealed class CellStyle(IXLRange range)
{
    public CellFont Font { get; } = new(range.Style.Font);
    public ExcelHAlign HorizontalAlignment { set => range.Style.Alignment.Horizontal = value == ExcelHAlign.HAlignLeft ? XLAlignmentHorizontalValues.Left : XLAlignmentHorizontalValues.Right; }
    public ExcelVAlign VerticalAlignment { set => range.Style.Alignment.Vertical = value == ExcelVAlign.VAlignTop ? XLAlignmentVerticalValues.Top : XLAlignmentVerticalValues.Center; }
    public bool WrapText { set => range.Style.Alignment.WrapText = value; }
    public Drawing.Color Color { set => range.Style.Fill.BackgroundColor = XlColors.Of(value); }
    public BorderCollection Borders { get; } = new(range);
}

public sealed class BorderCollection(IXLRange range)
{
    public CellBorder this[ExcelBordersIndex edge] => new(range, edge);
}

public sealed class CellFont(IXLFont font)
{
    public bool Bold { set => font.Bold = value; }
    public double Size { set => font.FontSize = value; }
    public Drawing.Color RGBColor { set => font.FontColor = XlColors.Of(value); }
    public ExcelKnownColors Color { set => font.FontColor = XlColors.Of(value); }
}

/// <summary>One outer edge of a range.</summary>
public sealed class CellBorder(IXLRange range, ExcelBordersIndex edge)
{
    public ExcelLineStyle LineStyle
    {
        set
        {
            var style = value == ExcelLineStyle.Thin ? XLBorderStyleValues.Thin : XLBorderStyleValues.Medium;
            switch (edge)
            {
                case ExcelBordersIndex.EdgeTop: range.FirstRow().Style.Border.TopBorder = style; break;
                case ExcelBordersIndex.EdgeBottom: range.LastRow().Style.Border.BottomBorder = style; break;
                case ExcelBordersIndex.EdgeLeft: range.FirstColumn().Style.Border.LeftBorder = style; break;
                default: range.LastColumn().Style.Border.RightBorder = style; break;
            }
        }
    }

    public ExcelKnownColors Color
    {
        set
        {
            var color = XlColors.Of(value);
            switch (edge)
            {
                case ExcelBordersIndex.EdgeTop: range.FirstRow().Style.Border.TopBorderColor = color; break;
                case ExcelBordersIndex.EdgeBottom: range.LastRow().Style.Border.BottomBorderColor = color; break;
                case ExcelBordersIndex.EdgeLeft: range.FirstColumn().Style.Border.LeftBorderColor = color; break;
                default: range.LastColumn().Style.Border.RightBorderColor = color; break;
            }
        }
    }
}

static class XlColors
{
    public static XLColor Of(Drawing.Color c) => XLColor.FromArgb(c.A, c.R, c.G, c.B);

    public static XLColor Of(ExcelKnownColors c) => c switch
    {
        ExcelKnownColors.Black => XLColor.Black,
        ExcelKnownColors.White => XLColor.White,
        _ => XLColor.FromArgb(0xC0, 0xC0, 0xC0),
    };
}
