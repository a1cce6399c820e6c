// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook) and Office's COMAddIns
// (Microsoft.Office.Core), which can't be had here. Plain objects holding real state, with the
// members that DorreBex and the host program call; the Application class plays Outlook itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using HarmonyLib;
using Newtonsoft.Json;

namespace Microsoft.Office.Core
{
    public class COMAddIn
    {
        public string Description { get; set; }
    }

    public class COMAddIns : List<COMAddIn> { }
}

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry, olExchangeDistributionListAddressEntry, olExchangePublicFolderAddressEntry,
        olExchangeAgentAddressEntry, olExchangeOrganizationAddressEntry, olExchangeRemoteUserAddressEntry,
        olOutlookContactAddressEntry, olOutlookDistributionListAddressEntry, olLdapAddressEntry,
        olSmtpAddressEntry, olOtherAddressEntry
    }
    public enum OlUserPropertyType { olText, olYesNo }
    public enum OlItemType { olMailItem }
    public enum OlDefaultFolders { olFolderInbox, olFolderSentMail }
    public enum OlPane { olPreview }

    /// <summary>
    /// Base of every Outlook object here. Outlook hands out COM objects, which the add-in frees with
    /// Marshal.ReleaseComObject; that throws for a plain object, so the runtime is taught to accept these.
    /// </summary>
    public abstract class OutlookObject
    {
        static OutlookObject()
        {
            new Harmony("stubs.outlook").Patch(AccessTools.Method(typeof(Marshal), nameof(Marshal.ReleaseComObject)),
                prefix: new HarmonyMethod(typeof(OutlookObject), nameof(Release)));
        }

        private static bool Release(object __0, ref int __result)
        {
            if (!(__0 is OutlookObject))
                return true;
            __result = 0;
            return false;
        }
    }

    public class PropertyAccessor : OutlookObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public object GetProperty(string name)
        {
            if (Values.TryGetValue(name, out object value))
                return value;
            throw new COMException("The property \"" + name + "\" is unknown or cannot be found.", unchecked((int)0x8004010F));
        }

        public void SetProperty(string name, object value)
        {
            Values[name] = value;
        }
    }

    public class UserProperty : OutlookObject
    {
        internal List<UserProperty> Owner;
        public string Name { get; internal set; }
        public object Value { get; set; }
        public void Delete() { Owner.Remove(this); }
    }

    public class UserProperties : OutlookObject
    {
        internal readonly List<UserProperty> List = new List<UserProperty>();

        /// <summary>
        /// The type is ignored here, so Value takes any object. Outlook creates the property with
        /// that type.
        /// </summary>
        public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields, object displayFormat)
        {
            UserProperty property = Find(name);
            if (property == null)
                List.Add(property = new UserProperty { Name = name, Owner = List });
            return property;
        }

        public UserProperty Find(string name) { return List.FirstOrDefault(p => p.Name == name); }
        public UserProperty this[object name] { get { return Find((string)name); } }
    }

    public class ExchangeUser : OutlookObject
    {
        public string PrimarySmtpAddress { get; set; }
        public string Address { get; set; }
    }

    public class AddressEntry : OutlookObject
    {
        public const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        public string Name { get; set; }
        public string Address { get; set; }
        public OlAddressEntryUserType AddressEntryUserType { get; set; }
        public List<AddressEntry> Members { get; } = new List<AddressEntry>();
        public ExchangeUser ExchangeUser { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public ExchangeUser GetExchangeUser() { return ExchangeUser; }
    }

    public class Recipient : OutlookObject
    {
        public string Name { get { return AddressEntry.Name; } }
        public string Address { get { return AddressEntry.Address; } }
        public int Type { get; set; } = 1;
        public bool Resolved { get; private set; }
        public AddressEntry AddressEntry { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        /// <summary>A resolved SMTP or Exchange recipient carries its SMTP address.</summary>
        public bool Resolve()
        {
            string smtp = AddressEntry.ExchangeUser?.PrimarySmtpAddress
                ?? (AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olSmtpAddressEntry ? Address : null);
            if (smtp != null)
                PropertyAccessor.SetProperty(AddressEntry.PR_SMTP_ADDRESS, smtp);
            return Resolved = true;
        }

        /// <summary>The SMTP address that the gateway delivers to.</summary>
        internal string Smtp { get { return (string)PropertyAccessor.GetProperty(AddressEntry.PR_SMTP_ADDRESS); } }
    }

    public class Recipients : OutlookObject, IEnumerable
    {
        internal readonly List<Recipient> List = new List<Recipient>();
        public int Count { get { return List.Count; } }
        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }

        /// <summary>name@domain is an SMTP address; exchange:name@domain a user of the sender's Exchange organisation.</summary>
        public Recipient Add(string name)
        {
            bool exchange = name.StartsWith("exchange:");
            string smtp = exchange ? name.Substring(9) : name;
            var entry = new AddressEntry { Name = smtp.Split('@')[0], Address = smtp, AddressEntryUserType = OlAddressEntryUserType.olSmtpAddressEntry };
            if (exchange)
            {
                entry.Address = "/o=Organisation/ou=Exchange/cn=Recipients/cn=" + entry.Name;
                entry.AddressEntryUserType = OlAddressEntryUserType.olExchangeUserAddressEntry;
                entry.ExchangeUser = new ExchangeUser { PrimarySmtpAddress = smtp, Address = entry.Address };
            }
            var recipient = new Recipient { AddressEntry = entry };
            List.Add(recipient);
            return recipient;
        }

        public bool ResolveAll()
        {
            List.ForEach(r => r.Resolve());
            return true;
        }
    }

    public class MailItem : OutlookObject
    {
        private string to;
        public MailItem(_Application application) { Application = application; }

        public _Application Application { get; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string SenderEmailAddress { get; set; }
        public bool Sent { get; internal set; }
        public Recipients Recipients { get; } = new Recipients();
        public UserProperties UserProperties { get; } = new UserProperties();
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public string To
        {
            // Lists every recipient whatever its Type, and setting it only replaces this text.
            // Outlook's To holds only the To recipients, and setting it replaces them.
            get { return to ?? string.Join("; ", Recipients.List.Select(r => r.Name)); }
            set { to = value; }
        }

        /// <summary>The inspector showing this mail, or null.</summary>
        public Inspector GetInspector { get { return (Application as Application)?.Inspectors.FirstOrDefault(i => i.CurrentItem == this); } }

        /// <summary>Outlook's mail window: what it would show goes to standard output.</summary>
        public void Display(object modal)
        {
            // Here no inspector opens, no NewInspector is raised and modal is ignored. Outlook
            // shows the mail in a new inspector.
            Console.WriteLine("To: " + To);
            Console.WriteLine("Subject: " + Subject);
            Console.WriteLine(Body);
        }
    }

    public class Inspector : OutlookObject
    {
        public object CurrentItem { get; internal set; }
    }

    public class Items : OutlookObject, IEnumerable
    {
        internal readonly List<object> List = new List<object>();
        public int Count { get { return List.Count; } }
        public object this[object index] { get { return List[(int)index - 1]; } }
        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    public class Selection : Items { }

    public class MAPIFolder : OutlookObject
    {
        public string Name { get; internal set; }
        public string EntryID { get; } = Guid.NewGuid().ToString("N");
        public Items Items { get; } = new Items();
        public Store Store { get; internal set; }
    }

    public class Store : OutlookObject
    {
        internal readonly Dictionary<OlDefaultFolders, MAPIFolder> Folders = new Dictionary<OlDefaultFolders, MAPIFolder>();
        public MAPIFolder GetDefaultFolder(OlDefaultFolders folder) { return Folders[folder]; }
    }

    public class Explorer : OutlookObject
    {
        public MAPIFolder CurrentFolder { get; internal set; }
        public Selection Selection { get; internal set; } = new Selection();
        public object ActiveInlineResponse { get; internal set; }
        /// <summary>
        /// Always true here, for any pane. Outlook reports whether the pane is shown.
        /// </summary>
        public bool IsPaneVisible(OlPane pane) { return true; }
    }

    public interface _Application
    {
        string Version { get; }
        Microsoft.Office.Core.COMAddIns COMAddIns { get; }
        object CreateItem(OlItemType itemType);
        Explorer ActiveExplorer();
    }

    /// <summary>
    /// Outlook itself: one store with Inbox and Sent Items, an explorer on Inbox, the open inspectors,
    /// and Outlook's events, raised by the methods below as the user's actions would raise them.
    /// </summary>
    public class Application : OutlookObject, _Application
    {
        private readonly Explorer explorer;
        internal readonly List<Inspector> Inspectors;

        /// <summary>
        /// Fixed here. Outlook reports its installed version.
        /// </summary>
        public string Version { get; } = "16.0.0.0";
        public Microsoft.Office.Core.COMAddIns COMAddIns { get; }
        public string Sender { get; }
        public Store Store { get; }
        /// <summary>Where sent mails are handed on, as the mail server would, or null.</summary>
        public string Gateway { get; set; }
        /// <summary>The window that has the focus: an Inspector or the Explorer.</summary>
        public object ActiveWindow { get; private set; }

        public event Action<object, CancelEventArgs> ItemSend;
        public event Action<Inspector> NewInspector, InspectorActivate, InspectorClose;
        public event Action<Explorer> ExplorerActivate, ExplorerFolderSwitch, ExplorerSelectionChange, ExplorerInlineResponseClose;
        public event Action<object> ExplorerInlineResponse;

        public Application(string sender = "me@example.com")
        {
            Sender = sender;
            COMAddIns = new Microsoft.Office.Core.COMAddIns();
            Inspectors = new List<Inspector>();
            Store = new Store();
            Store.Folders[OlDefaultFolders.olFolderInbox] = new MAPIFolder { Name = "Inbox", Store = Store };
            Store.Folders[OlDefaultFolders.olFolderSentMail] = new MAPIFolder { Name = "Sent Items", Store = Store };
            explorer = new Explorer { CurrentFolder = Store.Folders[OlDefaultFolders.olFolderInbox] };
            ActiveWindow = explorer;
            Running = this;
        }

        /// <summary>What creating Outlook's Application object gives: the running Outlook.</summary>
        protected Application(Application other)
        {
            // Gateway, ActiveWindow and event handlers are not shared, so handlers added to this
            // object never run when the first one raises events. Outlook raises its events to
            // every reference.
            Sender = other.Sender;
            COMAddIns = other.COMAddIns;
            Inspectors = other.Inspectors;
            Store = other.Store;
            explorer = other.explorer;
        }

        internal static Application Running { get; private set; }

        public object CreateItem(OlItemType itemType) { return new MailItem(this) { SenderEmailAddress = Sender }; }
        public Explorer ActiveExplorer() { return explorer; }
        public Inspector OpenInspector { get { return Inspectors.LastOrDefault(); } }

        /// <summary>A new mail in a new inspector.</summary>
        public MailItem NewMail(string recipients, string subject = "")
        {
            var mail = (MailItem)CreateItem(OlItemType.olMailItem);
            mail.Subject = subject;
            foreach (string name in recipients.Split(',').Select(r => r.Trim()).Where(r => r.Length > 0))
                mail.Recipients.Add(name).Resolve();
            var inspector = new Inspector { CurrentItem = mail };
            Inspectors.Add(inspector);
            ActiveWindow = inspector;
            NewInspector?.Invoke(inspector);
            InspectorActivate?.Invoke(inspector);
            return mail;
        }

        /// <summary>
        /// Sends the open inspector's mail, else the inline reply. Returns the sent mail, now in Sent
        /// Items, or null when the add-in cancelled it.
        /// </summary>
        public MailItem Send()
        {
            Inspector inspector = OpenInspector;
            var mail = (inspector?.CurrentItem ?? explorer.ActiveInlineResponse) as MailItem;
            if (mail == null)
                return null;
            var args = new CancelEventArgs();
            ItemSend?.Invoke(mail, args);
            if (args.Cancel)
                return null;
            mail.Sent = true;
            Store.Folders[OlDefaultFolders.olFolderSentMail].Items.List.Add(mail);
            if (Gateway != null)
                PostToGateway(mail);
            if (inspector != null)
                Close();
            else
                explorer.ActiveInlineResponse = null;
            return mail;
        }

        /// <summary>The headers set under PS_INTERNET_HEADERS, as they leave with the mail.</summary>
        public static Dictionary<string, object> Headers(MailItem mail)
        {
            const string ns = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
            return mail.PropertyAccessor.Values.Where(p => p.Key.StartsWith(ns)).ToDictionary(p => p.Key.Substring(ns.Length), p => p.Value);
        }

        private void PostToGateway(MailItem mail)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(Gateway, JsonConvert.SerializeObject(new { recipients = mail.Recipients.List.Select(r => r.Smtp), headers = Headers(mail) }));
            }
        }

        /// <summary>Closes the open inspector, sent or not.</summary>
        public void Close()
        {
            Inspector inspector = OpenInspector;
            if (inspector == null)
                return;
            InspectorClose?.Invoke(inspector);
            Inspectors.Remove(inspector);
            ActiveWindow = (object)OpenInspector ?? explorer;
        }

        /// <summary>A mail arrives in Inbox.</summary>
        public MailItem Receive(string sender, string subject = "")
        {
            var mail = new MailItem(this) { SenderEmailAddress = sender, Subject = subject, Sent = true };
            mail.Recipients.Add(Sender).Resolve();
            Store.Folders[OlDefaultFolders.olFolderInbox].Items.List.Add(mail);
            return mail;
        }

        /// <summary>The explorer shows another folder and selects its first item.</summary>
        public void SwitchFolder(OlDefaultFolders folder)
        {
            explorer.CurrentFolder = Store.Folders[folder];
            ExplorerFolderSwitch?.Invoke(explorer);
            Select(1);
        }

        /// <summary>Selects the n-th item of the current folder.</summary>
        public void Select(int n)
        {
            explorer.Selection = new Selection();
            if (n >= 1 && n <= explorer.CurrentFolder.Items.Count)
                explorer.Selection.List.Add(explorer.CurrentFolder.Items[n]);
            ExplorerSelectionChange?.Invoke(explorer);
        }

        /// <summary>An inline reply to the selected mail in the reading pane.</summary>
        public MailItem Reply()
        {
            var original = explorer.Selection.Count == 1 ? explorer.Selection[1] as MailItem : null;
            if (original == null)
                return null;
            var reply = (MailItem)CreateItem(OlItemType.olMailItem);
            reply.Subject = "RE: " + original.Subject;
            reply.Recipients.Add(original.SenderEmailAddress).Resolve();
            explorer.ActiveInlineResponse = reply;
            ActiveWindow = explorer;
            ExplorerInlineResponse?.Invoke(reply);
            return reply;
        }

        /// <summary>Discards the inline reply.</summary>
        public void Discard()
        {
            explorer.ActiveInlineResponse = null;
            ExplorerInlineResponseClose?.Invoke(explorer);
        }

        /// <summary>The explorer becomes the active window.</summary>
        public void Activate()
        {
            ActiveWindow = explorer;
            ExplorerActivate?.Invoke(explorer);
        }
    }

    public class ApplicationClass : Application
    {
        /// <summary>
        /// Throws here when no Application has been made first. Creating Outlook's Application
        /// would start Outlook instead.
        /// </summary>
        public ApplicationClass() : base(Running) { }
    }
}
