// Stand-in for Microsoft.Vbe.Interop (the VBA editor's object model) and Microsoft.Vbe.Interop.Forms
// (MS Forms). Code modules are kept as lines in memory; VBA itself does not run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace Microsoft.Vbe.Interop
{
    /// <summary>
    /// Only a numeric index works in this stub: Convert.ToInt32 fails on a component name, which
    /// the VBE's VBComponents.Item also accepts.
    /// </summary>
    public enum vbext_ComponentType { vbext_ct_StdModule = 1, vbext_ct_ClassModule = 2, vbext_ct_MSForm = 3, vbext_ct_Document = 100 }

    public class VBE
    {
        readonly Application app;
        internal VBE(Application app) { this.app = app; }
        public VBProjects VBProjects => new VBProjects(app.Workbooks.Cast<Workbook>().Select(wb => wb.VBProject).ToList());
    }

    public class VBProjects
    {
        readonly List<VBProject> list;
        internal VBProjects(List<VBProject> list) { this.list = list; }
        public int Count => list.Count;
        public VBProject Item(object index) => list[Convert.ToInt32(index) - 1];
    }

    public class VBProject
    {
        readonly Workbook book;
        internal VBProject(Workbook book)
        {
            this.book = book;
            VBComponents = new VBComponents();
            VBComponents.List.Add(new VBComponent("ThisWorkbook", vbext_ComponentType.vbext_ct_Document, new string[0]));
            foreach (Worksheet sheet in book.Sheets)
                VBComponents.List.Add(new VBComponent(sheet.Name, vbext_ComponentType.vbext_ct_Document, new string[0]));
        }
        public string FileName => book.FullName;
        public VBComponents VBComponents { get; }
    }

    public class VBComponents : IEnumerable
    {
        internal readonly List<VBComponent> List = new List<VBComponent>();
        public int Count => List.Count;
        public VBComponent Item(object index) => List[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        public void Remove(VBComponent VBComponent)
        {
            if (VBComponent.Type == vbext_ComponentType.vbext_ct_Document) throw new InvalidOperationException("A document module cannot be removed.");
            List.Remove(VBComponent);
        }

        // Reads an exported module: the name from its "Attribute VB_Name" line, the type from the
        // extension, the code from the lines after the header's last Attribute line.
        public VBComponent Import(string FileName)
        {
            var lines = File.ReadAllLines(FileName);
            var name = lines.Select(l => Regex.Match(l, "^Attribute VB_Name = \"(.*)\"")).First(m => m.Success).Groups[1].Value;
            var header = Array.FindLastIndex(lines, l => l.StartsWith("Attribute "));
            var ext = Path.GetExtension(FileName).ToLower();
            var type = ext == ".frm" ? vbext_ComponentType.vbext_ct_MSForm : ext == ".cls" ? vbext_ComponentType.vbext_ct_ClassModule : vbext_ComponentType.vbext_ct_StdModule;
            var component = new VBComponent(name, type, lines.Skip(header + 1));
            List.Add(component);
            return component;
        }
    }

    public class VBComponent
    {
        internal VBComponent(string name, vbext_ComponentType type, IEnumerable<string> code)
        {
            Name = name; Type = type; CodeModule = new CodeModule(code);
        }
        public string Name { get; set; }
        public vbext_ComponentType Type { get; }
        public CodeModule CodeModule { get; }
        internal VBComponent Copy() => new VBComponent(Name, Type, CodeModule.Lines);
    }

    public class CodeModule
    {
        readonly List<string> lines;
        internal CodeModule(IEnumerable<string> code) { lines = code.ToList(); }
        internal List<string> Lines => lines.ToList();

        public string get_Lines(int StartLine, int Count) =>
            string.Join("\r\n", lines.Skip(StartLine - 1).Take(Math.Max(0, Count)));

        public void ReplaceLine(int Line, string Code) { lines[Line - 1] = Code; }

        /// <summary>
        /// This stub ignores StartColumn, EndColumn, WholeWord and PatternSearch and matches plain
        /// substrings only, unlike the VBE, which honours those arguments. Only StartLine is passed
        /// by reference here, and it is set to the first matching line.
        /// </summary>
        public bool Find(string Target, ref int StartLine, int StartColumn, int EndLine, int EndColumn, bool WholeWord, bool MatchCase, bool PatternSearch)
        {
            var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int i = Math.Max(1, StartLine); i <= Math.Min(EndLine, lines.Count); i++)
            {
                if (lines[i - 1].IndexOf(Target, comparison) > -1)
                {
                    StartLine = i;
                    return true;
                }
            }
            return false;
        }
    }
}

namespace Microsoft.Vbe.Interop.Forms
{
    public class UserForm
    {
        public UserForm() { Controls = new Controls(this); }
        public Controls Controls { get; }
        public Control ActiveControl { get; internal set; }
    }

    public class Controls : IEnumerable
    {
        readonly UserForm form;
        readonly List<Control> list = new List<Control>();
        internal Controls(UserForm form) { this.form = form; }
        public int Count => list.Count;
        // Zero-based, as in MS Forms.
        public object Item(object varg) => list[Convert.ToInt32(varg)];
        public IEnumerator GetEnumerator() => list.GetEnumerator();

        public Control Add(Control control)
        {
            control.Form = form;
            list.Add(control);
            return control;
        }
    }

    public class Control
    {
        internal UserForm Form;
        public string Name { get; set; }
        public string ControlTipText { get; set; } = "";
        public dynamic Object => this;
        public void SetFocus() { Form.ActiveControl = this; }
    }

    public class TextBox : Control
    {
        public int BackColor { get; set; } = 0xffffff;
        public object Value { get; set; } = "";
    }

    public class ComboBox : Control
    {
        public int BackColor { get; set; } = 0xffffff;
        public object Value { get; set; } = "";
    }

    public class Label : Control
    {
        public string Caption { get; set; } = "";
    }
}
