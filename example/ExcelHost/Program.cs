// Example host: does Excel's part for the BeltaNia add-in. It creates the Excel stand-in, loads
// AddinModule through the Add-in Express stand-in, mirrors the ribbon tab in a menu strip and
// shows the active sheet's used cells (with their colour index). Arguments: a file to open, or a ribbon path to click
// such as Sheets/Beams/Beam.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public class HostForm : Form
    {
        readonly string[] args;
        readonly MenuStrip menu = new MenuStrip();
        readonly TextBox cells = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false };
        readonly Excel.Application excel = new Excel.Application();
        BeltaNia.AddinModule module;
        ADXRibbonTab tab;

        public HostForm(string[] args)
        {
            this.args = args;
            Text = "Excel (example host)";
            Width = 900; Height = 600;
            Controls.Add(cells);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Load += (s, e) => Connect();
            // Arguments are handled on Shown, which comes after Load, so Connect has already set
            // module and tab before a file is opened or a ribbon path is clicked.
            Shown += (s, e) => { foreach (var arg in args) HandleArgument(arg); };
        }

        void Connect()
        {
            module = new BeltaNia.AddinModule();
            // These handlers are attached before ConnectToHost, so the cell view follows every
            // workbook or sheet activation from then on.
            excel.WorkbookActivate += wb => ShowCells();
            excel.SheetActivate += sh => ShowCells();
            module.ConnectToHost(excel);
            // Only the first ADXRibbonTab among the container's components is mirrored, and First
            // throws if there is none.
            tab = module.GetContainer().Components.OfType<ADXRibbonTab>().First();
            // Whenever the tab raises Invalidated, the menu strip is rebuilt so that it shows the
            // tab's current visibility and enabled states.
            tab.Invalidated += (s, e) => Redraw();
            Redraw();
        }

        void HandleArgument(string arg)
        {
            // An argument naming an existing file is opened as a workbook. Anything else is taken
            // as captions split on '/', so "Sheets/Beams/Beam" becomes three lookup steps.
            if (File.Exists(arg)) excel.Workbooks.Open(arg);
            else ClickRibbonPath(arg.Split('/'));
            ShowCells();
        }

        void ClickRibbonPath(string[] path)
        {
            ADXRibbonControl control = tab;
            foreach (var caption in path)
            {
                // A caption matches either exactly or as a prefix followed by " [", so "Sheets"
                // finds a group whose caption carries a bracketed suffix. A null caption counts as
                // empty.
                control = control.Controls.FirstOrDefault(c => c.Caption == caption || (c.Caption ?? "").StartsWith(caption + " ["));
                if (control == null) { Console.WriteLine("No ribbon item " + string.Join("/", path)); return; }
            }
            (control as ADXRibbonButton)?.Click();
            Redraw();
        }

        void Redraw()
        {
            Text = "Excel (example host) - " + tab.Caption;
            // The menu is cleared and rebuilt each time, so groups that have become hidden drop
            // out instead of staying behind.
            menu.Items.Clear();
            foreach (var group in tab.Controls.Where(g => g.Visible)) menu.Items.Add(Item(group));
        }

        /// <summary>
        /// Turns a ribbon control into a menu item recursively. The item copies Caption, Enabled
        /// and SuperTip (as tooltip) and gets only the control's visible children.
        /// </summary>
        ToolStripMenuItem Item(ADXRibbonControl control)
        {
            var item = new ToolStripMenuItem(control.Caption) { Enabled = control.Enabled, ToolTipText = control.SuperTip };
            foreach (var child in control.Controls.Where(c => c.Visible)) item.DropDownItems.Add(Item(child));
            if (control is ADXRibbonButton button)
                item.Click += (s, e) => { button.Click(); Redraw(); ShowCells(); };
            return item;
        }

        void ShowCells()
        {
            var sheet = excel.ActiveSheet as Excel.Worksheet;
            // When the active sheet is not a Worksheet, or there is none, the previous text stays.
            if (sheet == null) return;
            var text = "[" + excel.ActiveWorkbook.FullName + "] " + sheet.Name + Environment.NewLine;
            // Each used cell becomes one tab-separated line: address without dollar signs ("B3",
            // not "$B$3"), value and formula, plus a colour column unless the colour index equals
            // -4142.
            foreach (Excel.Range cell in sheet.UsedRange)
                text += cell.get_Address(false, false) + "\t" + cell.Value + "\t" + cell.Formula
                    + (Convert.ToInt32(cell.Interior.ColorIndex) == -4142 ? "" : "\tcolour " + cell.Interior.ColorIndex) + Environment.NewLine;
            cells.Text = text;
            // The same text goes to the console, so a run driven by arguments can be read without
            // the window.
            Console.Write(text);
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new HostForm(args));
        }
    }
}
