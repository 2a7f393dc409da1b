/*
 * Shared test plumbing. Dialogs answers modal forms on a timer while an action blocks. LeaseServer
 * launches a Python lease server once, on a free loopback port. AddinTest gives every test fresh
 * add-in folders beside the DLL and emptied registry settings, restores the settings in Dispose,
 * and offers helpers to build templates and reach ribbon controls. Tests run one at a time, since
 * they all share those folders, that registry key and the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.MSO;
using ClosedXML.Excel;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeltaNia.Tests
{
    /// <summary>Answers the modal dialogs that open while an action runs and records their texts.</summary>
    public static class Dialogs
    {
        // answer gets the dialog and its text and names the button to click; null: Cancel, OK or No.
        public static List<string> Run(Action action, Func<Form, string, string> answer = null)
        {
            // seen collects one text per dialog. handled ensures each form is answered once, even
            // if it stays open across several ticks.
            var seen = new List<string>();
            var handled = new HashSet<Form>();
            // A Windows Forms timer ticks through the UI thread's message loop, so it fires while
            // a modal dialog opened by the action pumps messages; the action has to run on that
            // thread.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && handled.Add(f)).ToList())
                {
                    var text = TextOf(form);
                    seen.Add(text);
                    var buttons = ButtonsOf(form);
                    var wanted = answer?.Invoke(form, text);
                    // The wanted caption is tried first, then Cancel, OK and No. Ampersands are
                    // stripped, so "&OK" matches "OK". With no match, the form is closed.
                    var button = new[] { wanted, "Cancel", "OK", "No" }.Where(w => w != null)
                        .Select(w => buttons.FirstOrDefault(b => b.Text.Replace("&", "") == w)).FirstOrDefault(b => b != null);
                    if (button != null) button.PerformClick(); else form.Close();
                }
            };
            timer.Start();
            // Stopping the timer in finally keeps a throwing action from leaving it to answer
            // later dialogs.
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return seen;
        }

        static string TextOf(Form form)
        {
            // A form that keeps its message in a private msgbox_text field reports that text; any
            // other form reports the text of every label in its control tree. The result starts
            // with the form's type name, which the tests match on.
            var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            return form.GetType().Name + ": " + form.Text + " " + (message ?? string.Join(" ", All(form).OfType<Label>().Select(l => l.Text)));
        }

        /// <summary>
        /// Prefers a private buttons array, dropping its null slots, and otherwise falls back to
        /// every Button in the control tree.
        /// </summary>
        static List<Button> ButtonsOf(Form form) =>
            (form.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as Button[])?.Where(b => b != null).ToList()
            ?? All(form).OfType<Button>().ToList();

        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    /// <summary>The lease stand-in server of stubs/, started once for the test run on 127.0.0.1.</summary>
    public static class LeaseServer
    {
        static string url;
        /// <summary>
        /// Started on first read and cached for the rest of the run.
        /// </summary>
        public static string Url => url ?? (url = Start());

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "lease_server.py"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the child
            // process can bind that port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process StartPython(string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Kills the child when the test process exits. If the process is already gone, Kill
            // throws, and that is ignored.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(); } catch { } };
            // Polls up to 100 times, 100 ms apart (about 10 s), until the port accepts a TCP
            // connection, then returns the running process.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return process; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new Exception("python3 " + arguments + " did not start");
        }

        static string Start()
        {
            var port = FreePort();
            StartPython("\"" + Path.Combine(RepoRoot(), "stubs", "lease_server.py") + "\" " + port, port);
            // The URL points at the server's asmx path. Every AddinTest writes it into the
            // settings.
            return "http://127.0.0.1:" + port + "/ws_lease.asmx";
        }
    }

    /// <summary>
    /// Each test starts from empty add-in folders beside BeltaNia.dll, with the main module in
    /// Bin\Resources, and from empty settings; the settings are put back afterwards.
    /// </summary>
    public abstract class AddinTest : IDisposable
    {
        protected static readonly string Dll = uGeneral.getdllpath();
        protected static readonly string Dev = uGeneral.getGarteniaDevPath();
        const string AddinsKey = @"Software\Microsoft\Office\Excel\Addins";
        readonly Dictionary<string, object> settings = new Dictionary<string, object>();

        /// <summary>
        /// Moves every existing setting into the settings dictionary and deletes it from the key,
        /// so each test starts from an empty key.
        /// </summary>
        protected AddinTest()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(uLicenses.regKey_GARTENIASoftware))
                foreach (var name in key.GetValueNames())
                {
                    settings[name] = key.GetValue(name);
                    key.DeleteValue(name);
                }
            // Removes the add-in folders, the dev folder and any logo files. Then it writes a
            // minimal main module with one empty GarteniaAddin_showCalculationForm sub.
            foreach (var dir in new[] { "Sheets", "Bin", "Updates", "Temp" })
                if (Directory.Exists(Dll + dir)) Directory.Delete(Dll + dir, true);
            if (Directory.Exists(Dev)) Directory.Delete(Dev, true);
            foreach (var logo in Directory.GetFiles(Dll, "logo.*")) File.Delete(logo);
            Directory.CreateDirectory(Dll + @"Bin\Resources");
            File.WriteAllText(Dll + @"Bin\Resources\MainGarteniaModule.bas",
                "Attribute VB_Name = \"MainGarteniaModule\"\r\nSub GarteniaAddin_showCalculationForm()\r\n'Show the calculation form\r\nEnd Sub\r\n");
            // Points the lease service at the local server and updates at a loopback address, so a
            // test reaches only local hosts unless it sets its own update URL.
            SetSetting(WebserviceOverride.regkey_LeaseServiceUrl, LeaseServer.Url);
            SetSetting(uUpdater.regkey_UpdateUrl, "http://127.0.0.1:9/");
        }

        protected static void SetSetting(string name, string value) =>
            uRegistry.setRegistryData(uLicenses.regKey_GARTENIASoftware, name, value, "");

        protected static string GetSetting(string name) =>
            uRegistry.getRegistryData(uLicenses.regKey_GARTENIASoftware, name, null);

        public virtual void Dispose()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(uLicenses.regKey_GARTENIASoftware))
            {
                // Deletes the values a test added, then writes back the saved ones, which
                // overwrites any values the test changed.
                foreach (var name in key.GetValueNames().Where(n => !settings.ContainsKey(n))) key.DeleteValue(name);
                foreach (var pair in settings) key.SetValue(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// A template as the add-in expects one: sheet Calc with header, name, version, username,
        /// input B5 (length) and output B6 (deflection = length * 2); sheets Language and N.A.
        /// </summary>
        protected static void MakeTemplate(string file, string name, string version, Action<XLWorkbook> extra = null)
        {
            // extra runs before saving and may add names or rules. The target folder is created if
            // it is missing.
            using (var book = new XLWorkbook())
            {
                var calc = book.AddWorksheet("Calc");
                calc.Cell("A1").Value = "Header";
                book.NamedRanges.Add("header", calc.Range("A1:F1"));
                calc.Cell("B2").Value = name;
                book.NamedRanges.Add("name", calc.Range("B2"));
                calc.Cell("B3").SetValue(version);
                book.NamedRanges.Add("version", calc.Range("B3"));
                book.NamedRanges.Add("username", calc.Range("B4"));
                calc.Cell("B5").Value = 1;
                book.NamedRanges.Add("length", calc.Range("B5"));
                calc.Cell("B6").FormulaA1 = "B5*2";
                book.NamedRanges.Add("deflection", calc.Range("B6"));
                var language = book.AddWorksheet("Language");
                book.NamedRanges.Add("ChosenLanguageInput", language.Range("A1"));
                book.NamedRanges.Add("ChosenLanguageOutput", language.Range("A2"));
                book.NamedRanges.Add("NationalAnnex", book.AddWorksheet("N.A.").Range("A1"));
                extra?.Invoke(book);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                book.SaveAs(file);
            }
        }

        /// <summary>
        /// Single throws unless the module's container holds exactly one ribbon tab.
        /// </summary>
        protected static ADXRibbonTab TabOf(AddinModule module) => module.GetContainer().Components.OfType<ADXRibbonTab>().Single();

        // A ribbon control by caption; the Sheets group's caption may carry the update date.
        protected static ADXRibbonControl Find(ADXRibbonControl parent, string caption) =>
            parent.Controls.Single(c => c.Caption == caption || c.Caption.StartsWith(caption + " ["));

        /// <summary>
        /// Together with TabOf and Find, this reaches the ribbon buttons of a connected module.
        /// </summary>
        protected static AddinModule Connect(Microsoft.Office.Interop.Excel.Application excel)
        {
            var module = new AddinModule();
            module.ConnectToHost(excel);
            return module;
        }
    }
}
