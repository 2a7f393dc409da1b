// Stand-in for Microsoft.Office.Interop.Excel (and Microsoft.Office.Core.MsoTriState).
// Excel itself cannot run here: this plain host keeps workbooks in memory through ClosedXML,
// with only the members that BeltaNia calls. VBA macros do not run (Run writes their names).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Vbe.Interop;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// The value used for True here is -1, the VBA value of True, not 1.
    /// </summary>
    public enum MsoTriState { msoFalse = 0, msoTrue = -1 }
}

namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135 }
    public enum XlCellType { xlCellTypeFormulas = -4123, xlCellTypeLastCell = 11 }
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlPasteType { xlPasteValues = -4163 }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone = -4142 }
    public enum XlCutCopyMode { xlCopy = 1, xlCut = 2 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlFileFormat { xlOpenXMLTemplateMacroEnabled = 53 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);

    public interface _Application
    {
        Application Application { get; }
        Workbook ActiveWorkbook { get; }
        dynamic ActiveSheet { get; }
        Range get_Range(object Cell1, object Cell2 = null);
    }

    public class Application : _Application
    {
        public Application() { Workbooks = new Workbooks(this); VBE = new VBE(this); }
        Application _Application.Application => this;
        public Workbooks Workbooks { get; }
        public VBE VBE { get; }
        /// <summary>
        /// This is always "16.0" in this stub, while Excel reports the version that is running.
        /// </summary>
        public object Version => "16.0";
        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public object Selection { get; set; }
        public XlCutCopyMode CutCopyMode { get; set; }
        public object StatusBar { get; set; }
        internal Range Clipboard;
        // VBA kept with the files saved in this session (ClosedXML does not keep a VBA project).
        internal readonly Dictionary<string, List<VBComponent>> SavedVba = new Dictionary<string, List<VBComponent>>();
        internal static string Key(string file) => System.IO.Path.GetFullPath(file).Replace('\\', '/').ToLowerInvariant();
        // The folder part as Excel gives it, the separators left as the caller wrote them.
        internal static string FolderOf(string file) => file.Substring(0, file.LastIndexOfAny(new[] { '/', '\\' }));
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_SheetActivateEventHandler SheetActivate;

        Workbook active;
        public Workbook ActiveWorkbook => active;
        public dynamic ActiveSheet => active?.ActiveSheet;
        public Sheets Sheets => active.Sheets;
        public Range get_Range(object Cell1, object Cell2 = null) => ((Worksheet)active.ActiveSheet).get_Range(Cell1, Cell2);

        internal void Activate(Workbook wb)
        {
            active = wb;
            if (wb != null) WorkbookActivate?.Invoke(wb);
        }
        internal void RaiseSheetActivate(Worksheet sh) { if (sh.Parent == active) SheetActivate?.Invoke(sh); }

        public object Run(object Macro)
        {
            Console.WriteLine("Run macro: " + Macro);
            return null;
        }
        /// <summary>
        /// Only the active workbook is recalculated here, while Excel's Application.Calculate
        /// recalculates every open workbook.
        /// </summary>
        public void Calculate() { active?.Book.RecalculateAllFormulas(); }
        public void CalculateFull() { Calculate(); }
    }

    public class Workbooks : IEnumerable
    {
        readonly Application app;
        internal readonly List<Workbook> List = new List<Workbook>();
        int counter;
        internal Workbooks(Application app) { this.app = app; }
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        public Workbook Add(object Template = null)
        {
            var file = Template as string;
            var book = file == null ? new XLWorkbook() : new XLWorkbook(file);
            if (book.Worksheets.Count == 0) book.AddWorksheet("Sheet1");
            var stem = file == null ? "Book" : System.IO.Path.GetFileNameWithoutExtension(file.Replace('\\', '/'));
            return Opened(new Workbook(app, book, stem + (++counter), ""), file);
        }

        // As in Excel, a template opens as a new workbook based on it unless Editable is true.
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null,
            object Delimiter = null, object Editable = null)
        {
            if (System.IO.Path.GetExtension(Filename).ToLower().StartsWith(".xlt") && !(Editable is true)) return Add(Filename);
            var full = System.IO.Path.IsPathRooted(Filename) ? Filename : System.IO.Path.GetFullPath(Filename);
            return Opened(new Workbook(app, new XLWorkbook(full), full, Application.FolderOf(full)), full);
        }

        Workbook Opened(Workbook wb, string file)
        {
            if (file != null && app.SavedVba.TryGetValue(Application.Key(file), out var saved))
                foreach (var c in saved) wb.VBProject.VBComponents.List.Add(c.Copy());
            List.Add(wb);
            app.Activate(wb);
            return wb;
        }
    }

    public class Workbook
    {
        internal readonly XLWorkbook Book;
        internal Worksheet active;
        public Workbook(Application app, XLWorkbook book, string fullName, string path)
        {
            Application = app; Book = book; FullName = fullName; Path = path;
            Sheets = new Sheets(this, book.Worksheets.Select(ws => new Worksheet(this, ws)).ToList());
            Names = new Names(this, null);
            VBProject = new VBProject(this);
            active = Sheets.List[0];
        }
        public Application Application { get; }
        public string FullName { get; private set; }
        public string Path { get; private set; }
        public Sheets Sheets { get; }
        public Sheets Worksheets => Sheets;
        public object ActiveSheet => active;
        public Names Names { get; }
        public VBProject VBProject { get; }

        public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            var file = (string)Filename;
            Book.SaveAs(file);
            Application.SavedVba[Application.Key(file)] = VBProject.VBComponents.List
                .Where(c => c.Type != vbext_ComponentType.vbext_ct_Document).Select(c => c.Copy()).ToList();
            FullName = file; Path = Application.FolderOf(file);
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (SaveChanges is bool save && save)
            {
                SaveAs(Filename as string ?? FullName);
            }
            var books = Application.Workbooks.List;
            books.Remove(this);
            if (Application.ActiveWorkbook == this) Application.Activate(books.LastOrDefault());
        }

        internal Worksheet SheetOf(IXLWorksheet ws) => Sheets.List.First(s => s.Sheet == ws);

        // A name's range in one scope; names ignore case, as in Excel.
        internal static IXLRange Lookup(IXLNamedRanges names, string name) =>
            names.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase))?.Ranges.FirstOrDefault();

        // A sheet-scoped name of the given sheet first, then a workbook name, else null.
        internal Range FindName(string name, Worksheet scope)
        {
            var range = (scope == null ? null : Lookup(scope.Sheet.NamedRanges, name)) ?? Lookup(Book.NamedRanges, name);
            return range == null ? null : new Range(SheetOf(range.Worksheet), range);
        }
    }

    public class Sheets : IEnumerable
    {
        readonly Workbook book;
        internal readonly List<Worksheet> List;
        internal Sheets(Workbook book, List<Worksheet> list) { this.book = book; List = list; }
        public object this[object Index]
        {
            get
            {
                var sheet = Index is string name
                    ? List.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                    : (Convert.ToInt32(Index) >= 1 && Convert.ToInt32(Index) <= List.Count ? List[Convert.ToInt32(Index) - 1] : null);
                if (sheet == null) throw new COMException("Subscript out of range");
                return sheet;
            }
        }
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class Worksheet
    {
        internal readonly IXLWorksheet Sheet;
        readonly Workbook book;
        internal Worksheet(Workbook book, IXLWorksheet sheet)
        {
            this.book = book; Sheet = sheet;
            Names = new Names(book, this);
            Comments = new Comments(this);
            Shapes = new Shapes();
        }
        public string Name => Sheet.Name;
        public object Parent => book;
        public Application Application => book.Application;
        public Names Names { get; }
        public Comments Comments { get; }
        public Shapes Shapes { get; }
        /// <summary>
        /// xlSheetVeryHidden is stored and reported as xlSheetHidden in this stub, while Excel
        /// keeps the two states apart.
        /// </summary>
        public XlSheetVisibility Visible
        {
            get => Sheet.Visibility == XLWorksheetVisibility.Visible ? XlSheetVisibility.xlSheetVisible : XlSheetVisibility.xlSheetHidden;
            set => Sheet.Visibility = value == XlSheetVisibility.xlSheetVisible ? XLWorksheetVisibility.Visible : XLWorksheetVisibility.Hidden;
        }
        public Range Cells => new Range(this, Sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber));
        public Range UsedRange => new Range(this, Sheet.RangeUsed() ?? Sheet.Range("A1"));
        internal bool IsProtected => Sheet.Protection.IsProtected;

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            var first = Resolve((string)Cell1);
            if (!(Cell2 is string second) || second == (string)Cell1) return first;
            var last = Resolve(second);
            return new Range(this, Sheet.Range(first.First.Address, last.First.Address));
        }

        Range Resolve(string reference)
        {
            var named = book.FindName(reference, this);
            if (named != null) return named;
            try { return new Range(this, Sheet.Range(reference)); }
            catch (Exception e) { throw new COMException("Method 'Range' of object '_Worksheet' failed", e); }
        }

        /// <summary>
        /// The password and every option are ignored here, while Excel applies them, so a later
        /// Unprotect needs no password in this stub.
        /// </summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            if (!IsProtected) Sheet.Protect();
        }
        public void Unprotect(object Password = null) { if (IsProtected) Sheet.Unprotect(); }

        public void Activate()
        {
            book.active = this;
            Application.RaiseSheetActivate(this);
        }
        public void Select() { Activate(); }
    }

    public class Range : IEnumerable
    {
        readonly Worksheet sheet;
        readonly IXLRange block;
        readonly List<IXLCell> scattered;
        internal Range(Worksheet sheet, IXLRange block) { this.sheet = sheet; this.block = block; }
        internal Range(Worksheet sheet, List<IXLCell> cells) { this.sheet = sheet; scattered = cells; }

        internal IXLCell First => block != null ? block.FirstCell() : scattered[0];
        IEnumerable<IXLCell> AllCells => block != null ? (block.RowCount() * block.ColumnCount() > 10000 ? block.CellsUsed() : block.Cells()) : scattered;
        IEnumerable<IXLCell> UsedCells => block != null ? block.CellsUsed() : scattered;

        public int Count => block != null ? block.RowCount() * block.ColumnCount() : scattered.Count;
        public IEnumerator GetEnumerator() => UsedCells.Select(c => new Range(sheet, c.AsRange())).ToList().GetEnumerator();

        static object Read(IXLCell c)
        {
            object v;
            try { v = c.Value; } catch { v = c.CachedValue; }
            return v is string s && s == "" ? null : v;
        }

        void Write(IXLCell c, Action write)
        {
            if (sheet.IsProtected && c.Style.Protection.Locked)
                throw new COMException("The cell or chart that you are trying to change is protected and therefore read-only.");
            write();
        }

        public object Value
        {
            // Only the first cell is read in this stub, while Excel returns a two-dimensional
            // array for a range of several cells.
            get => Read(First);
            set { foreach (var c in AllCells) Write(c, () => { if (value == null) c.Clear(XLClearOptions.Contents); else c.Value = value; }); }
        }
        public object Value2 { get => Value; set => Value = value; }
        public object get_Value(object RangeValueDataType = null) => Value;
        public void set_Value(object RangeValueDataType, object value) { Value = value; }

        public object Formula
        {
            get => First.HasFormula ? "=" + First.FormulaA1.TrimStart('=') : Convert.ToString(Read(First), System.Globalization.CultureInfo.CurrentCulture) ?? "";
            set
            {
                foreach (var c in AllCells)
                    Write(c, () =>
                    {
                        if (value is string s && s.StartsWith("=")) c.FormulaA1 = s.Substring(1);
                        else { c.FormulaA1 = null; if (value == null || value as string == "") c.Clear(XLClearOptions.Contents); else c.Value = value; }
                    });
            }
        }
        public object HasFormula => First.HasFormula;
        // The value as displayed, in the cell's number format.
        public object Text
        {
            get
            {
                var value = Read(First);
                var format = First.Style.NumberFormat.Format;
                if (value == null) return "";
                if (string.IsNullOrEmpty(format) || format == "General" || value is string)
                    return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
                return new ExcelNumberFormat.NumberFormat(format).Format(value, System.Globalization.CultureInfo.CurrentCulture);
            }
        }
        public Interior Interior => new Interior(block ?? First.AsRange());
        public Validation Validation => new Validation(First);

        // Column widths are kept in characters; Excel reports points (about 5.25 points a character).
        public object Left => Enumerable.Range(1, First.Address.ColumnNumber - 1).Sum(i => sheet.Sheet.Column(i).Width * 5.25);
        public object Width => (block ?? First.AsRange()).Columns().Sum(col => col.WorksheetColumn().Width * 5.25);

        public Range Find(object What)
        {
            var what = Convert.ToString(What);
            var cell = UsedCells.FirstOrDefault(c => (c.HasFormula && c.FormulaA1.IndexOf(what, StringComparison.OrdinalIgnoreCase) > -1)
                || Convert.ToString(Read(c)).IndexOf(what, StringComparison.OrdinalIgnoreCase) > -1);
            return cell == null ? null : new Range(sheet, cell.AsRange());
        }

        /// <summary>
        /// LookAt, SearchOrder and MatchCase are ignored here, so matching is always case-blind and
        /// within the cell text, while Excel honours these arguments.
        /// </summary>
        public bool Replace(object What, object Replacement, object LookAt = null, object SearchOrder = null, object MatchCase = null)
        {
            var pattern = Regex.Escape(Convert.ToString(What));
            var with = Convert.ToString(Replacement).Replace("$", "$$");
            foreach (var c in UsedCells.ToList())
            {
                if (c.HasFormula) c.FormulaA1 = Regex.Replace(c.FormulaA1, pattern, with, RegexOptions.IgnoreCase);
                else if (Read(c) is string s) c.Value = Regex.Replace(s, pattern, with, RegexOptions.IgnoreCase);
            }
            return true;
        }

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            if (Type == XlCellType.xlCellTypeLastCell)
            {
                var used = sheet.Sheet.RangeUsed();
                return new Range(sheet, (used == null ? sheet.Sheet.Cell(1, 1) : used.LastCell()).AsRange());
            }
            var formulas = UsedCells.Where(c => c.HasFormula).ToList();
            if (formulas.Count == 0) throw new COMException("No cells were found.");
            return new Range(sheet, formulas);
        }

        /// <summary>
        /// Here the dollar signs appear only when true is passed, and only the first cell's address
        /// is given. Excel makes both parts absolute by default and gives the whole area, for
        /// example "$A$1:$B$2".
        /// </summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
            object External = null, object RelativeTo = null)
        {
            var a = First.Address;
            return (ColumnAbsolute is true ? "$" : "") + a.ColumnLetter + (RowAbsolute is true ? "$" : "") + a.RowNumber;
        }
        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
            object External = null, object RelativeTo = null) => get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        public Comment AddComment(object Text = null)
        {
            First.Comment.AddText(Convert.ToString(Text));
            return Comment;
        }
        public Comment Comment => First.HasComment ? new Comment(First.Comment) : null;

        public object Select() { sheet.Application.Selection = this; return true; }
        /// <summary>
        /// Destination is ignored here, so nothing is copied at once, while Excel copies straight
        /// into a given Destination.
        /// </summary>
        public object Copy(object Destination = null) { sheet.Application.Clipboard = this; return true; }

        /// <summary>
        /// The paste type and this target range are ignored here: the formulas in the copied source
        /// itself become values. Excel writes into the target range instead.
        /// </summary>
        public object PasteSpecial(XlPasteType Paste, XlPasteSpecialOperation Operation, object SkipBlanks = null, object Transpose = null)
        {
            foreach (var c in sheet.Application.Clipboard.UsedCells.Where(c => c.HasFormula).ToList())
            {
                var v = Read(c);
                c.FormulaA1 = null;
                c.Value = v;
            }
            return true;
        }
    }

    public class Interior
    {
        readonly IXLRange range;
        internal Interior(IXLRange range) { this.range = range; }
        // Excel's ColorIndex 1..56 is the legacy indexed palette from entry 8 on.
        public object ColorIndex
        {
            get
            {
                var fill = range.FirstCell().Style.Fill;
                if (fill.PatternType == XLFillPatternValues.None) return -4142; // xlColorIndexNone
                return fill.BackgroundColor.ColorType == XLColorType.Indexed ? fill.BackgroundColor.Indexed - 7 : (object)null;
            }
            set => range.Style.Fill.SetPatternType(XLFillPatternValues.Solid).Fill.SetBackgroundColor(XLColor.FromIndex(Convert.ToInt32(value) + 7));
        }
    }

    public class Validation
    {
        readonly IXLCell cell;
        readonly IXLDataValidation rule;
        internal Validation(IXLCell cell) { this.cell = cell; rule = cell.HasDataValidation ? cell.DataValidation : null; }
        public string ErrorTitle => rule?.ErrorTitle ?? "";
        public string ErrorMessage => rule?.ErrorMessage ?? "";

        // Whether the cell's value meets its rule: a number between minimum and maximum, or one of a list.
        public bool Value
        {
            get
            {
                if (rule == null) return true;
                var text = cell.GetString();
                switch (rule.AllowedValues)
                {
                    case XLAllowedValues.List:
                        return rule.Value.Trim('"').Split(',').Any(item => item.Trim() == text);
                    case XLAllowedValues.WholeNumber:
                    case XLAllowedValues.Decimal:
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, inv, out var n)) return false;
                        if (rule.AllowedValues == XLAllowedValues.WholeNumber && n != Math.Floor(n)) return false;
                        return n >= double.Parse(rule.MinValue, inv) && n <= double.Parse(rule.MaxValue, inv);
                    default:
                        return true;
                }
            }
        }
    }

    public class Names
    {
        readonly Workbook book;
        readonly Worksheet scope;
        internal Names(Workbook book, Worksheet scope) { this.book = book; this.scope = scope; }

        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            var name = (string)Index;
            Range range;
            if (scope != null)
            {
                var named = Workbook.Lookup(scope.Sheet.NamedRanges, name);
                range = named == null ? null : new Range(scope, named);
            }
            else range = book.FindName(name, (Worksheet)book.ActiveSheet);
            if (range == null) throw new COMException("The name '" + name + "' was not found.");
            return new NameItem(name, range);
        }
    }

    public interface Name
    {
        string Name { get; }
        Range RefersToRange { get; }
    }

    public class NameItem : Name
    {
        internal NameItem(string name, Range range) { Name = name; RefersToRange = range; }
        public string Name { get; }
        public Range RefersToRange { get; }
    }

    public class Comments
    {
        readonly Worksheet sheet;
        internal Comments(Worksheet sheet) { this.sheet = sheet; }
        List<IXLCell> All => sheet.Sheet.CellsUsed(XLCellsUsedOptions.All, c => c.HasComment).ToList();
        public int Count => All.Count;
        public Comment Item(int Index) => new Comment(All[Index - 1].Comment);
    }

    public class Comment
    {
        readonly IXLComment comment;
        internal Comment(IXLComment comment) { this.comment = comment; }
        public bool Visible { get => comment.Visible; set => comment.Visible = value; }
    }

    public class Shapes
    {
        readonly List<Shape> list = new List<Shape>();

        public Shape AddPicture(string Filename, Core.MsoTriState LinkToFile, Core.MsoTriState SaveWithDocument, float Left, float Top, float Width, float Height)
        {
            var shape = new Shape { Name = "Picture " + (list.Count + 1), Filename = Filename };
            list.Add(shape);
            return shape;
        }

        public ShapeRange get_Range(object Index)
        {
            var shape = list.FirstOrDefault(s => s.Name == (string)Index);
            if (shape == null) throw new COMException("The item with the specified name wasn't found.");
            return new ShapeRange(() => list.Remove(shape));
        }
    }

    public class Shape
    {
        internal Shape() { }
        public string Name { get; set; }
        public string Filename { get; internal set; }
    }

    public class ShapeRange
    {
        readonly Action delete;
        internal ShapeRange(Action delete) { this.delete = delete; }
        public void Delete() { delete(); }
    }
}
