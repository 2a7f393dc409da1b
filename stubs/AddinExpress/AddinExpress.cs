// Stand-in for Add-in Express (AddinExpress.MSO), the commercial framework that loads an add-in
// module into Office and shows its ribbon. Only the members BeltaNia's AddinModule uses, plus
// ConnectToHost and ADXRibbonButton.Click, through which a host (the example, the tests) plays Office.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp { ohaExcel = 1 }
    public enum ADXRibbonXControlSize { RibbonControlSizeRegular = 0, RibbonControlSizeLarge = 1 }

    public struct ADXRibbons
    {
        [Flags]
        public enum ADXRibbon { Excel = 1, Excel2007OrLater = 2 }
        public const ADXRibbon ADXRibbon_Excel = ADXRibbon.Excel;
        public const ADXRibbon ADXRibbon_Excel_2007_or_later = ADXRibbon.Excel2007OrLater;
        public ADXRibbon Value;
        public static implicit operator ADXRibbons(ADXRibbon ribbon) => new ADXRibbons { Value = ribbon };
    }

    public interface IRibbonControl { string Id { get; } }
    public interface IRibbonUI { void Invalidate(); }
    public class ADXRibbonBeforeLoadEventArgs : EventArgs { }

    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonBeforeCreate_EventHandler(object sender, string ribbonId);
    public delegate void ADXRibbonBeforeLoad_EventHandler(object sender, ADXRibbonBeforeLoadEventArgs e);
    public delegate void ADXRibbonLoaded_EventHandler(object sender, IRibbonUI ribbon);
    public delegate void ADXHostActiveObject_EventHandler(object sender, object hostObj);

    public class ADXAddinModule : Component
    {
        const string AddinsKey = @"Software\Microsoft\Office\Excel\Addins\";
        public string AddinName { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public object HostApplication { get; private set; }
        public static ADXAddinModule CurrentInstance { get; private set; }
        public virtual IContainer GetContainer() => null;
        public virtual void UninstallControls() { }
        public event ADXRibbonBeforeCreate_EventHandler OnRibbonBeforeCreate;
        public event ADXRibbonBeforeLoad_EventHandler OnRibbonBeforeLoad;
        public event ADXRibbonLoaded_EventHandler OnRibbonLoaded;

        // What Office does when it loads the add-in: hand over the host application, then build the ribbon.
        public void ConnectToHost(object application)
        {
            HostApplication = application;
            CurrentInstance = this;
            foreach (var events in GetContainer().Components.OfType<ADXExcelAppEvents>())
                events.Attach((Excel.Application)application);
            OnRibbonBeforeCreate?.Invoke(this, "Microsoft.Excel.Workbook");
            OnRibbonBeforeLoad?.Invoke(this, new ADXRibbonBeforeLoadEventArgs());
            OnRibbonLoaded?.Invoke(this, new RibbonUI(GetContainer()));
        }

        class RibbonUI : IRibbonUI
        {
            readonly IContainer container;
            public RibbonUI(IContainer container) { this.container = container; }
            public void Invalidate() { foreach (var tab in container.Components.OfType<ADXRibbonTab>()) tab.Invalidate(); }
        }

        static string ProgIdOf(Type t) => ((ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute)))?.Value ?? t.FullName;

        // Writes what Office reads to load the add-in.
        public static void ADXRegister(Type t)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AddinsKey + ProgIdOf(t)))
            {
                key.SetValue("FriendlyName", ProgIdOf(t));
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinsKey + ProgIdOf(t), false);
        }
    }

    public class ADXExcelAppEvents : Component
    {
        public ADXExcelAppEvents(IContainer container) { container?.Add(this); }
        public event ADXHostActiveObject_EventHandler WorkbookActivate;
        public event ADXHostActiveObject_EventHandler SheetActivate;

        internal void Attach(Excel.Application application)
        {
            application.WorkbookActivate += wb => WorkbookActivate?.Invoke(this, wb);
            application.SheetActivate += sh => SheetActivate?.Invoke(this, sh);
        }
    }

    public class ADXRibbonControl : Component, IRibbonControl
    {
        public ADXRibbonControl(IContainer container)
        {
            container?.Add(this);
            Controls = new ADXRibbonControls(this);
        }
        public string Id { get; set; }
        public string Caption { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public System.Drawing.Color ImageTransparentColor { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
        public string Description { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Dynamic { get; set; }
        public ADXRibbonControls Controls { get; }
        public ADXRibbonControl Parent { get; internal set; }
        public ADXRibbonButton AsRibbonButton => this as ADXRibbonButton;

        // Tells the host to redraw this control.
        public event EventHandler Invalidated;
        public void Invalidate()
        {
            Invalidated?.Invoke(this, EventArgs.Empty);
            Parent?.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Parent?.Controls.Remove(this);
            base.Dispose(disposing);
        }
    }

    public class ADXRibbonControls : IEnumerable<ADXRibbonControl>
    {
        readonly ADXRibbonControl owner;
        readonly List<ADXRibbonControl> list = new List<ADXRibbonControl>();
        internal ADXRibbonControls(ADXRibbonControl owner) { this.owner = owner; }
        public int Count => list.Count;

        public ADXRibbonControl Add(ADXRibbonControl control)
        {
            control.Parent = owner;
            list.Add(control);
            return control;
        }

        public void Remove(ADXRibbonControl control)
        {
            if (list.Remove(control)) control.Parent = null;
        }

        public IEnumerator<ADXRibbonControl> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ADXRibbonTab : ADXRibbonControl { public ADXRibbonTab(IContainer container) : base(container) { } }
    public class ADXRibbonGroup : ADXRibbonControl { public ADXRibbonGroup(IContainer container) : base(container) { } }
    public class ADXRibbonMenu : ADXRibbonControl { public ADXRibbonMenu(IContainer container) : base(container) { } }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }
        public event ADXRibbonOnAction_EventHandler OnClick;
        // What Office does when the user clicks the button.
        public void Click() { OnClick?.Invoke(this, this, false); }
    }
}
