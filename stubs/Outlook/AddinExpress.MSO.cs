// Stand-in for Add-in Express's AddinExpress.MSO, which can't be had here: the add-in module that
// Outlook connects, its registration, Outlook's application events and the ribbon controls, with the
// members that DorreBex and the host program call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using AddinExpress.OL;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);
    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);
    public delegate void ADXOlExplorerInlineResponse_EventHandler(object sender, object itemObject);
    public delegate void ADXOlExplorerInlineResponseCloseEx_EventHandler(object sender, object sourceObject);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    [Flags]
    public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookMailCompose = 2, msrOutlookExplorer = 4 }
    public enum ADXOfficeHostApp { ohaOutlook }

    public class ADXOlItemSendEventArgs : EventArgs
    {
        public object Item { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class ADXAddinModule : Component
    {
        /// <summary>Where Outlook looks for the add-ins that it loads.</summary>
        public const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins\";
        private readonly List<ADXOlFormsManager> formsManagers = new List<ADXOlFormsManager>();

        public ADXAddinModule() { CurrentInstance = this; }

        public static ADXAddinModule CurrentInstance { get; private set; }
        public object HostApplication { get; private set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;

        public virtual IContainer GetContainer() { return null; }
        /// <summary>
        /// An empty body in this stub; in Add-in Express this call removes the command bar controls
        /// that the add-in created in the host application.
        /// </summary>
        public virtual void UninstallControls() { }

        internal void Own(ADXOlFormsManager manager) { formsManagers.Add(manager); }
        private IEnumerable<IComponent> Parts { get { return GetContainer()?.Components.Cast<IComponent>() ?? Enumerable.Empty<IComponent>(); } }

        /// <summary>The ribbon controls, tabs first, each followed by what it holds.</summary>
        public IEnumerable<ADXRibbonControl> RibbonControls
        {
            get { return Parts.OfType<ADXRibbonTab>().SelectMany(t => t.Flatten()); }
        }

        /// <summary>Outlook loads the add-in.</summary>
        public void OnConnection(Outlook.Application application)
        {
            HostApplication = application;
            application.COMAddIns.Add(new Microsoft.Office.Core.COMAddIn { Description = GetType().Assembly.GetName().Name });
            foreach (ADXOlFormsManager manager in formsManagers)
                manager.Initialize(application);
            foreach (ADXOutlookAppEvents events in Parts.OfType<ADXOutlookAppEvents>())
                events.Hook(application);
            foreach (ADXOlFormsManager manager in formsManagers)
                manager.HookAfterAddin(application);
        }

        public void OnStartupComplete()
        {
            AddinStartupComplete?.Invoke(this, EventArgs.Empty);
            foreach (ADXOlFormsManager manager in formsManagers)
                manager.ApplyAll(((Outlook.Application)HostApplication).ActiveExplorer());
        }

        public void OnBeginShutdown()
        {
            AddinBeginShutdown?.Invoke(this, EventArgs.Empty);
        }

        private static string ProgId(Type t)
        {
            return (Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute)) as ProgIdAttribute)?.Value ?? t.FullName;
        }

        public static void ADXRegister(Type t)
        {
            // Only the current user's Outlook add-in key is written here, and RegisterForAllUsers
            // is ignored, whereas Add-in Express registers under the local machine when that
            // property is true.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddinsKey + ProgId(t)))
            {
                key.SetValue("LoadBehavior", 3);
                key.SetValue("FriendlyName", t.Assembly.GetName().Name);
                key.SetValue("Assembly", t.Assembly.Location);
                key.SetValue("Type", t.FullName);
            }
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinsKey + ProgId(t), false);
        }
    }

    /// <summary>Outlook's application events, handed on to the add-in.</summary>
    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container) { container.Add(this); }

        public event ADXOlItemSend_EventHandler ItemSend;
        public event ADXOlInspector_EventHandler NewInspector, InspectorActivate, InspectorClose;
        public event ADXOlExplorer_EventHandler ExplorerActivate, ExplorerFolderSwitch, ExplorerSelectionChange;
        public event ADXOlExplorerInlineResponse_EventHandler ExplorerInlineResponse;
        public event ADXOlExplorerInlineResponseCloseEx_EventHandler ExplorerInlineResponseCloseEx;

        internal void Hook(Outlook.Application app)
        {
            app.ItemSend += (item, cancel) =>
            {
                var e = new ADXOlItemSendEventArgs { Item = item };
                ItemSend?.Invoke(this, e);
                cancel.Cancel = e.Cancel;
            };
            app.NewInspector += i => NewInspector?.Invoke(this, i, FolderName(i));
            app.InspectorActivate += i => InspectorActivate?.Invoke(this, i, FolderName(i));
            app.InspectorClose += i => InspectorClose?.Invoke(this, i, FolderName(i));
            app.ExplorerActivate += e => ExplorerActivate?.Invoke(this, e);
            app.ExplorerFolderSwitch += e => ExplorerFolderSwitch?.Invoke(this, e);
            app.ExplorerSelectionChange += e => ExplorerSelectionChange?.Invoke(this, e);
            app.ExplorerInlineResponse += item => ExplorerInlineResponse?.Invoke(this, item);
            app.ExplorerInlineResponseClose += e => ExplorerInlineResponseCloseEx?.Invoke(this, e);
        }

        private static string FolderName(Outlook.Inspector inspector)
        {
            // Add-in Express passes the name of the folder that holds the item, but this stub
            // gives Sent Items for a sent mail and Drafts for anything else, whatever folder it is
            // really in.
            return (inspector.CurrentItem as Outlook.MailItem)?.Sent == true ? "Sent Items" : "Drafts";
        }
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public class ADXRibbonControl : Component, IRibbonControl
    {
        public ADXRibbonControl(IContainer container) { container.Add(this); }

        public string Caption { get; set; }
        public string Id { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public System.Drawing.Color ImageTransparentColor { get; set; }
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();

        internal IEnumerable<ADXRibbonControl> Flatten()
        {
            return new[] { this }.Concat(Controls.SelectMany(c => c.Flatten()));
        }
    }

    public class ADXRibbonTab : ADXRibbonControl { public ADXRibbonTab(IContainer container) : base(container) { } }
    public class ADXRibbonGroup : ADXRibbonControl { public ADXRibbonGroup(IContainer container) : base(container) { } }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }
        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>The user clicks the control.</summary>
        public virtual void Click() { OnClick?.Invoke(this, this, false); }
        protected void RaiseClick(bool pressed) { OnClick?.Invoke(this, this, pressed); }
    }

    public class ADXRibbonCheckBox : ADXRibbonButton
    {
        public ADXRibbonCheckBox(IContainer container) : base(container) { }
        public bool Pressed { get; set; }

        public override void Click()
        {
            Pressed = !Pressed;
            RaiseClick(Pressed);
        }
    }
}
