// Stand-in for Add-in Express's AddinExpress.OL, which can't be had here: the forms manager that
// puts an add-in's forms into Outlook's explorer and inspector windows, shown here as top-level
// windows, with the members that DorreBex and the host program call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace AddinExpress.OL
{
    public enum ADXOlCachingStrategy { olCachedForItemType }
    public enum ADXOlExplorerAllowedDropRegions { olExplorerLowerFormRegion, olExplorerStatusBar }
    public enum ADXOlExplorerItemTypes { olMail }
    public enum ADXOlExplorerLayout { olLowerRight, olStatusBar }
    public enum ADXOlInspectorAllowedDropRegions { olInspectorTopFormRegion, olInspectorStatusBar }
    public enum ADXOlInspectorItemTypes { olMessage }
    public enum ADXOlInspectorLayout { olTop, olBottom }
    public enum ADXOlInspectorMode { olInspectorModeNonModal }
    public enum ADXRegionBorderStyle { olNone }
    public enum ADXOlSplitterBehavior { olAuto }

    public class ADXOlForm : Form
    {
        public delegate void BeforeFormShow_EventHandler();
        public delegate void AfterFormShow_EventHandler();
        public delegate void SelectionChange_EventHandler();

        public ADXAddinModule AddinModule { get; internal set; }
        public object ExplorerObj { get; internal set; }
        public object InspectorObj { get; internal set; }
        /// <summary>Whether the form is shown.</summary>
        public bool Active { get { return Visible; } }

        public event BeforeFormShow_EventHandler ADXBeforeFormShow;
        public event AfterFormShow_EventHandler ADXAfterFormShow;
        public event SelectionChange_EventHandler ADXSelectionChange;

        internal void ShowInWindow()
        {
            ADXBeforeFormShow?.Invoke();
            Show();
            ADXAfterFormShow?.Invoke();
        }

        internal void RaiseSelectionChange() { ADXSelectionChange?.Invoke(); }
    }

    public class ADXOlFormsManager : Component
    {
        public delegate void OnComponentInitialize_EventHandler();

        public ADXOlFormsManager(IContainer container) { container.Add(this); }

        public List<ADXOlFormsCollectionItem> Items { get; } = new List<ADXOlFormsCollectionItem>();
        public event OnComponentInitialize_EventHandler OnInitialize;

        public void SetOwner(ADXAddinModule module)
        {
            Owner = module;
            module.Own(this);
        }

        /// <summary>Before the add-in sees a new inspector, its forms are in it.</summary>
        internal void Initialize(Outlook.Application app)
        {
            Application = app;
            Items.ForEach(i => i.Manager = this);
            OnInitialize?.Invoke();
            app.NewInspector += ApplyAll;
        }

        /// <summary>After the add-in has seen these events, the forms follow.</summary>
        internal void HookAfterAddin(Outlook.Application app)
        {
            app.InspectorClose += i => Items.ForEach(item => item.Close(i));
            app.ExplorerSelectionChange += e => Items.ForEach(item => (item.GetForm(e) as ADXOlForm)?.RaiseSelectionChange());
        }

        internal void ApplyAll(object window) { Items.ForEach(i => i.ApplyTo(window)); }

        internal ADXAddinModule Owner { get; private set; }
        internal Outlook.Application Application { get; private set; }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        private readonly Dictionary<object, ADXOlForm> forms = new Dictionary<object, ADXOlForm>();

        public ADXOlFormsCollectionItem(IContainer container) { container.Add(this); }

        internal ADXOlFormsManager Manager { get; set; }
        /// <summary>
        /// In this stub these placement and caching settings are only stored and nothing reads
        /// them, whereas Add-in Express uses them to decide where in the window the form sits and
        /// how its instances are reused.
        /// </summary>
        public ADXOlCachingStrategy Cached { get; set; }
        public ADXOlExplorerAllowedDropRegions ExplorerAllowedDropRegions { get; set; }
        public ADXOlExplorerItemTypes ExplorerItemTypes { get; set; }
        public ADXOlExplorerLayout ExplorerLayout { get; set; }
        public string FormClassName { get; set; }
        public ADXOlInspectorAllowedDropRegions InspectorAllowedDropRegions { get; set; }
        public ADXOlInspectorItemTypes InspectorItemTypes { get; set; }
        public ADXOlInspectorLayout InspectorLayout { get; set; }
        public ADXOlInspectorMode InspectorMode { get; set; }
        public ADXRegionBorderStyle RegionBorder { get; set; }
        public ADXOlSplitterBehavior Splitter { get; set; }

        /// <summary>The forms of this item, one a window.</summary>
        public IEnumerable<ADXOlForm> Forms { get { return forms.Values; } }

        public ADXOlForm GetForm(object window)
        {
            return window != null && forms.TryGetValue(window, out ADXOlForm form) ? form : null;
        }

        public ADXOlForm GetCurrentForm() { return GetForm(Manager.Application.ActiveWindow); }

        /// <summary>Makes this item's form in an explorer, or in an inspector showing a mail, when missing.</summary>
        public void ApplyTo(object window)
        {
            var inspector = window as Outlook.Inspector;
            if (GetForm(window) != null || (inspector != null && !(inspector.CurrentItem is Outlook.MailItem)))
                return;
            var form = (ADXOlForm)Activator.CreateInstance(Manager.Owner.GetType().Assembly.GetType(FormClassName, true));
            form.AddinModule = Manager.Owner;
            form.InspectorObj = inspector;
            form.ExplorerObj = window as Outlook.Explorer;
            forms[window] = form;
            form.ShowInWindow();
        }

        internal void Close(Outlook.Inspector inspector)
        {
            ADXOlForm form = GetForm(inspector);
            if (form == null)
                return;
            forms.Remove(inspector);
            form.Close();
        }
    }
}
