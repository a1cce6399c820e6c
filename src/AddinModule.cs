/*
 * Acts as the Outlook add-in entry point built on Add-in Express. It defines a ribbon tab holding
 * two option checkboxes and a support button, and two form regions that host ComposeForm and
 * StatusForm. It routes Outlook explorer, inspector and inline-response events to ComposeForm. The
 * ItemSend handler stamps outgoing mail with custom X- header properties and a generated UID, and
 * can cancel the send. OnInitialize loads the shared User and the mode flags. Startup then
 * refreshes delivery options right away and every five minutes, rebuilding the ribbon captions
 * each time; handlers that read User depend on OnInitialize having run first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using AddinExpress.OL;
using AddinExpress.MSO;

using Microsoft.Office.Core;

using System.Diagnostics;
using System.Threading;

namespace DorreBex
{
    /// <summary>
    /// COM identity under which Outlook finds and loads this module; the registration functions
    /// below write it through Add-in Express.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("85a0d322-aca5-434f-b888-318eb044efa7")]
    [System.Runtime.InteropServices.ProgId("VellevioSimpleAddin.AddinModule")]

    public class AddinModule : AddinExpress.MSO.ADXAddinModule
    {
        /// <summary>
        /// Fallback endpoint, used when the stored user settings carry no API URL.
        /// </summary>
        private const string defaultApiUrl = "https://api.vendor.example/api";

        /// <summary>
        /// Replaced in OnInitialize by the user's stored URL, if it is non-empty; the mode flags
        /// are derived from whatever value ends up here.
        /// </summary>
        public string API_URL { get; set; } = defaultApiUrl;

        /// <summary>
        /// Created only in AddinStartupComplete; until then it is null.
        /// </summary>
        public System.Windows.Forms.Timer timerRefresh;

        /// <summary>
        /// Owns the designer-created components below; GetContainer creates it lazily and Dispose
        /// releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Source of the Outlook application events; InitializeComponent wires its events to the
        /// handlers in this class.
        /// </summary>
        private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookAppEvents1;
        /// <summary>
        /// Ribbon tab shown in mail read, mail compose and explorer windows; setCaption and
        /// checkVersion rewrite its caption.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonTab adxRibbonTab1;
        /// <summary>
        /// Group caption shows the add-in version, with a newer-version note appended by
        /// checkVersion.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup1;
        /// <summary>
        /// Mirrors User.AskForAllMails; toggling it saves the setting straight away.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonCheckBox adxRibbonCheckBox1;
        /// <summary>
        /// Mirrors User.SendAllMailsSecure, persisted the same way as the first checkbox.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonCheckBox adxRibbonCheckBox2;
        /// <summary>
        /// Hosts ComposeForm in the lower right of mail explorers and at the top of message
        /// inspectors; most handlers look up the form through this item.
        /// </summary>
        public AddinExpress.OL.ADXOlFormsCollectionItem adxOlFormsCollectionItem1;
        /// <summary>
        /// Its OnInitialize event creates User and sets the API URL, the mode flags and the
        /// version.
        /// </summary>
        public AddinExpress.OL.ADXOlFormsManager adxOlFormsManager1;
        /// <summary>
        /// Support button; its handler opens a prefilled mail with diagnostics and the log.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton1;
        /// <summary>
        /// Hosts StatusForm in the explorer status bar and at the bottom of inspectors,
        /// non-modally.
        /// </summary>
        public AddinExpress.OL.ADXOlFormsCollectionItem adxOlFormsCollectionItem2;

        // Application-wide state
        public VellevioUser User { get; set; }

        /// <summary>
        /// Set in OnInitialize when the lower-cased API URL contains "://dev" or "://localhost".
        /// </summary>
        public bool DevMode { get; set; }
        /// <summary>
        /// True when the URL contains ".qa.". setCaption checks DevMode first, then QaMode, then
        /// BetaMode, so only one prefix is ever shown.
        /// </summary>
        public bool QaMode { get; set; }
        /// <summary>
        /// True when the URL contains ".beta.", and used only if neither DevMode nor QaMode is set.
        /// </summary>
        public bool BetaMode { get; set; }
        /// <summary>
        /// Not assigned anywhere in this class.
        /// </summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// Empty until OnInitialize reads the assembly's ProductVersion. An empty value splits into
        /// one part, so checkVersion then skips the version comparison.
        /// </summary>
        private string addinVersion = "";
        public string AddinVersion
        {
            get
            {
                return addinVersion;
            }
        }


        /// <summary>
        /// Recomputed on every explorer folder switch; true only while the current folder is the
        /// Sent folder of its own store.
        /// </summary>
        public bool CurrentlyInSent { get; set; }

        /// <summary>
        /// Logs the thread's culture and UI culture before the components are built.
        /// </summary>
        public AddinModule()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            MLog.Log("CurrentCulture is " + System.Threading.Thread.CurrentThread.CurrentCulture.ToString());
            MLog.Log("UI CurrentCulture is " + System.Threading.Thread.CurrentThread.CurrentUICulture.ToString());
            InitializeComponent();
        }

        /// <summary>
        /// Hands Add-in Express the container, creating it if InitializeComponent has not run yet.
        /// </summary>
        public override System.ComponentModel.IContainer GetContainer()
        {
            if (components == null)
                components = new System.ComponentModel.Container();
            return components;
        }

        /// <summary>
        /// Called when the assembly is registered for COM; Add-in Express writes the add-in's
        /// registration for the type.
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunctionAttribute()]
        public static void AddinRegister(Type t)
        {
            AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
        }

        /// <summary>
        /// Counterpart of AddinRegister, removing that registration.
        /// </summary>
        [System.Runtime.InteropServices.ComUnregisterFunctionAttribute()]
        public static void AddinUnregister(Type t)
        {
            AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
        }

        /// <summary>
        /// Adds nothing to the base behaviour.
        /// </summary>
        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        /// <summary>
        /// Hides the base property with a typed version; the `as` cast gives null when the current
        /// instance is not this class.
        /// </summary>
        public static new AddinModule CurrentInstance
        {
            get { return AddinExpress.MSO.ADXAddinModule.CurrentInstance as AddinModule; }
        }

        /// <summary>
        /// Null when the host application is not Outlook, because of the `as` cast.
        /// </summary>
        public Microsoft.Office.Interop.Outlook._Application OutlookApp
        {
            get { return (this.HostApplication as Microsoft.Office.Interop.Outlook._Application); }
        }

        /// <summary>
        /// Hashes the ASCII bytes of the input and renders the 16-byte digest as 32 uppercase hex
        /// characters ("X2" per byte). Encoding.ASCII turns non-ASCII characters into '?', so
        /// addresses differing only in such characters hash alike.
        /// </summary>
        private string CreateMD5(string input)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs for each outgoing item, and only MailItems are handled. A mail without encryption
        /// enabled is skipped when every recipient is an Exchange user. Otherwise it is tagged for
        /// encrypted or plain delivery, depending on the user's answer when AskForAllMails is set.
        /// An encryption-enabled mail is refused with a message if it already carries a certificate
        /// encryption or signature. Otherwise it gets headers and a UID, and it is held back until
        /// its recipients are checked. Any exception is logged and leaves e.Cancel as it was,
        /// except in the inner block, which cancels.
        /// </summary>
        private void AdxOutlookAppEvents1_ItemSend(object sender, AddinExpress.MSO.ADXOlItemSendEventArgs e)
        {
            try
            {
                MLog.Log($"Send :: Start logic");

                if (e.Item is Microsoft.Office.Interop.Outlook.MailItem)
                {
                    MLog.Log($"Send :: Start Mail item");
                    Microsoft.Office.Interop.Outlook.MailItem mail = e.Item as Microsoft.Office.Interop.Outlook.MailItem;
                    if (!MailProperty.VellevioEncryptionEnabled(mail))
                    {
                        MLog.Log($"Send :: Vellevio not enabled");
                        if (!ExternalRecipients(mail)) // Don't care about internal mails in EXCHANGE
                        {
                            MLog.Log($"Send :: No external recipients - Return");
                            try
                            {
                                // Released here because the early return skips the release at the
                                // end of the method.
                                if (mail != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(mail);
                            }
                            catch (Exception ex)
                            {
                                MLog.Log(ex.ToString());
                            }
                            return;
                        }
                        // Stays false unless the user answers Yes; with AskForAllMails off, no
                        // dialog is shown and the mail is marked as not encrypted.
                        bool sendsafe = false;
                        if (User.AskForAllMails)
                        {
                            MLog.Log($"Send :: Ask for all emails");
                            DialogResult dialogResult = MessageBox.Show(Properties.Resources.QuestionSendSafe, Properties.Resources.Title, MessageBoxButtons.YesNoCancel);
                            // On Cancel, sendsafe stays false, so the else block below still
                            // writes the Encrypt header as "false" before Outlook drops the send.
                            if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
                            {
                                MLog.Log($"Send :: Ask for all emails - Dont send");
                                e.Cancel = true;
                            }
                            else if (dialogResult == System.Windows.Forms.DialogResult.Yes)
                            {
                                MLog.Log($"Send :: Ask for all emails - Yes");
                                sendsafe = true;
                                string HeaderNameSpace = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
                                mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Active-Yes", "true");
                                // UID format: a new GUID, a hyphen, then the 32-character MD5 hex
                                // of the sender address; it is written both as a header property
                                // and as a MailProperty user property.
                                string PUID = $"{Guid.NewGuid()}-{CreateMD5(mail.SenderEmailAddress)}";
                                mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-UID", PUID);
                                MailProperty.SetUserProperty(mail, MailPropertyType.VellevioUID, PUID);
                            }
                            else
                            {
                                // No: marks the mail as processed and as declined, then falls
                                // through to the block that writes the Encrypt header as "false".
                                MLog.Log($"Send :: Ask for all emails - Else");
                                string HeaderNameSpace = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
                                mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Processed", "true");
                                mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Active-No", "true");
                            }
                        }
                        // Reached for every non-encryption mail with an external recipient,
                        // whether or not the question was asked.
                        if (sendsafe)
                        {
                            MLog.Log($"Send :: Ask for all emails - Send secure");
                            string HeaderNameSpace = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
                            mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Encrypt", "true");
                            string PUID = $"{Guid.NewGuid()}-{CreateMD5(mail.SenderEmailAddress)}";
                            mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-UID", PUID);
                            MailProperty.SetUserProperty(mail, MailPropertyType.VellevioUID, PUID);
                        }
                        else
                        {
                            MLog.Log($"Send :: Ask for all emails - Dont send secure");
                            string HeaderNameSpace = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
                            mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Encrypt", "false");
                        }
                    }
                    else
                    {
                        MLog.Log($"Send :: Vellevio Email");
                        // Ok, it's a vellevio email
                        // Is it encrypted with any keys?
                        if (MailProperty.IsEncryptedWithACertificate(mail))
                        {
                            MLog.Log($"Send :: Already encrypted with certificate");
                            MessageBox.Show(Properties.Resources.DoubleEncryption, Properties.Resources.Title);
                        }
                        else if (MailProperty.IsSignedWithACertificate(mail))
                        {
                            MLog.Log($"Send :: Already signed with certificate");
                            MessageBox.Show(Properties.Resources.EncryptionAndSigned, Properties.Resources.Title);
                        }
                        else
                        {
                            MLog.Log($"Send :: No certificate involved");
                            // An inspector is needed to find the ComposeForm that checks
                            // recipients; an inline reply in the explorer has none and goes to the
                            // else branch.
                            if (mail.GetInspector != null)
                            {
                                MLog.Log($"Send :: Got inspector");
                                Microsoft.Office.Interop.Outlook.Inspector inspector = mail.GetInspector;
                                try
                                {
                                    try
                                    {
                                        // All headers go in before the recipient check, so a
                                        // cancelled send leaves them on the draft.
                                        MLog.Log($"Send :: Setting headers");
                                        string HeaderNameSpace = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
                                        mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Encrypt", "true");
                                        mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Active-Yes", "true");
                                        mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-Queues", MailProperty.GetVellevioQueues(mail));
                                        MLog.Log($"Send :: Setting PUID");
                                        string PUID = $"{Guid.NewGuid()}-{CreateMD5(mail.SenderEmailAddress)}";
                                        mail.PropertyAccessor.SetProperty(HeaderNameSpace + "X-Vellevio-UID", PUID);
                                        MailProperty.SetUserProperty(mail, MailPropertyType.VellevioUID, PUID);

                                        MLog.Log($"Send :: Resolve Recipients");
                                        // Resolves the recipient entries before the ComposeForm
                                        // lookup below reads them.
                                        mail.Recipients.ResolveAll();
                                        MLog.Log($"Send :: Resolved Recipients");

                                        ComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(inspector) as ComposeForm;

                                        if (composeForm != null)
                                        {
                                            // Wait() blocks this send handler until the recipient
                                            // lookup finishes, so the repeated test just below
                                            // sees its result rather than the state before the
                                            // lookup.
                                            if (!MailProperty.IsChecked(mail) && !MailProperty.IgnoreDelivery(mail))
                                            {
                                                composeForm.FindRecipientInfo(mail).Wait();
                                            }

                                            // Still unchecked and not exempt from delivery checks
                                            // after the lookup: the form shows why, and the send
                                            // is cancelled so the user can act.
                                            if (!MailProperty.IsChecked(mail) && !MailProperty.IgnoreDelivery(mail))
                                            {
                                                MLog.Log($"Send :: Email not checked");
                                                composeForm.ShowCant();
                                                e.Cancel = true;
                                            }
                                            else
                                            {
                                                MLog.Log($"Send :: Email is checked - Sending it");
                                            }
                                        }
                                        else
                                        {
                                            // Without a ComposeForm no check can run, and the send
                                            // proceeds as it stands.
                                            MLog.Log($"Send :: Composeform not found");
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // The protected mail could not be checked, so it is not sent.
                                        MLog.Log(ex.Message);
                                        e.Cancel = true;
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        // The inspector reference taken above is released whether
                                        // the inner block succeeded, threw or cancelled.
                                        if (inspector != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(inspector);
                                    }
                                    catch (Exception ex)
                                    {
                                        MLog.Log(ex.Message);
                                    }
                                }
                            }
                            else
                            {
                                // No inspector but an active explorer is treated as an inline
                                // reply.
                                if (mail.Application.ActiveExplorer() != null)
                                {
                                    // A Open Reply - Dont allow sending encrypted messages
                                    e.Cancel = true;
                                    MLog.Log($"Send :: No inspector but got Explorer");
                                }
                                else
                                {
                                    MLog.Log($"Send :: No inspector and No Explorer");
                                }
                            }
                        }
                    }
                    try
                    {
                        // Shared release for every branch that did not return early.
                        if (mail != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(mail);
                    }
                    catch (Exception ex)
                    {
                        MLog.Log(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
            // Logs the final decision; e.Cancel false means Outlook sends the mail.
            MLog.Log($"Send - Send the email? : {(e.Cancel ? "False" : "True")}");
        }

        /// <summary>
        /// Returns true when at least one recipient's address entry is not an Exchange user entry.
        /// For example, one Exchange colleague plus one plain SMTP address gives true; a mail with
        /// no recipients or a null mail gives false. Every recipient is visited, even after the
        /// first external one, so each gets a log line.
        /// </summary>
        private bool ExternalRecipients(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            if (mail == null)
                return false;

            Microsoft.Office.Interop.Outlook.Recipients recipients = mail.Recipients;
            bool external = false;

            foreach (Microsoft.Office.Interop.Outlook.Recipient recipient in recipients)
            {
                // Reads the recipient's SMTP address (PR_SMTP_ADDRESS), used only for the log
                // line. A recipient without the property logs its address instead.
                string smtp;
                try
                {
                    smtp = recipient.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E").ToString();
                }
                catch (Exception)
                {
                    smtp = recipient.Address;
                }

                // Only this type test decides the result; the SMTP lookup above feeds the log line
                // alone.
                if (recipient.AddressEntry.AddressEntryUserType != Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry)
                    external = true;

                MLog.Log($"{recipient.Name} SMTP={smtp} External={(recipient.AddressEntry.AddressEntryUserType != Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry)}");
            }

            return external;
        }

        /// <summary>
        /// Runs on the UI thread every five minutes; the outer catch only sees exceptions thrown
        /// before GetInfoOptions' first await.
        /// </summary>
        private void TimerRefresh_Tick(object sender, EventArgs e)
        {
            try
            {
                GetInfoOptions();
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// async void: exceptions after the first await are not seen by the callers' try/catch, so
        /// they are caught here. checkVersion runs after the options refresh, so captions reflect
        /// fresh data.
        /// </summary>
        private async void GetInfoOptions()
        {
            try
            {
                // Delivery options are fetched only for users with API access, but the captions
                // are rebuilt either way, so a logged-out user still gets the "not logged in"
                // marker.
                if (User.GotAccess())
                    await User.ApiCustomerDeliveryOptions();
                checkVersion();
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Runs once when the forms manager initializes and is the only place User is created.
        /// Event handlers that call User.GotAccess() throw if they fire before this, which makes
        /// their try/catch or caller matter.
        /// </summary>
        private void AdxOlFormsManager1_OnInitialize()
        {
            User = new VellevioUser();

            // The checkboxes are loaded from the stored settings so the ribbon starts in step with
            // User.
            adxRibbonCheckBox1.Pressed = User.AskForAllMails;
            adxRibbonCheckBox2.Pressed = User.SendAllMailsSecure;

            API_URL = !string.IsNullOrEmpty(User.ApiURL) ? User.ApiURL : defaultApiUrl;
            DevMode = API_URL.ToLower().Contains("://dev") || API_URL.ToLower().Contains("://localhost");
            QaMode = API_URL.ToLower().Contains(".qa.");
            BetaMode = API_URL.ToLower().Contains(".beta.");

            // Get version
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The group caption starts as the bare ProductVersion; checkVersion later sets it
            // again and may append the newest version.
            adxRibbonGroup1.Caption = FileVersionInfo.GetVersionInfo(executingAssembly.Location).ProductVersion.ToString();
            addinVersion = FileVersionInfo.GetVersionInfo(executingAssembly.Location).ProductVersion.ToString();
            // Shows the mode prefix straight away, before the first options refresh runs.
            setCaption();
        }

        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            // Refreshes once at startup, so the captions do not wait five minutes for the first
            // tick.
            GetInfoOptions();

            // 5 * 60 * 1000 ms = 300000 ms. The Windows Forms timer fires on Outlook's UI thread,
            // which owns the ribbon captions and the user's state.
            timerRefresh = new System.Windows.Forms.Timer { Interval = 5 * 60 * 1000 }; // every 5 minutes
            // The timer is kept in a field so shutdown can stop it.
            timerRefresh.Tick += TimerRefresh_Tick;
            timerRefresh.Start();
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            // Stops the periodic refresh so no tick runs while the add-in is unloading.
            timerRefresh.Stop();
        }

        /// <summary>
        /// Resets the tab caption from scratch; checkVersion relies on this before appending its
        /// bracketed notes, so repeated ticks do not pile them up.
        /// </summary>
        private void setCaption()
        {
            if (DevMode)
            {
                adxRibbonTab1.Caption = "[DEV]" + Properties.Resources.Title;
            }
            else if (QaMode)
            {
                adxRibbonTab1.Caption = "[QA]" + Properties.Resources.Title;
            }
            else if (BetaMode)
            {
                adxRibbonTab1.Caption = "[BETA]" + Properties.Resources.Title;
            }
            else
            {
                adxRibbonTab1.Caption = Properties.Resources.Title;
            }
        }

        /// <summary>
        /// Rebuilds both captions from the current User data. For a user with an access key, the
        /// group shows the version, the tab gets the MOTD text, and both gain an update note when a
        /// newer release exists. Without an access key, the tab gets the "not logged in" marker
        /// instead.
        /// </summary>
        private void checkVersion()
        {
            setCaption();

            // A non-empty AccessKey is what counts as logged in here, independent of GotAccess.
            if (User != null && (!string.IsNullOrEmpty(User.AccessKey)))
            {
                // Resetting the group caption each time keeps the newer-version suffix from being
                // appended twice.
                adxRibbonGroup1.Caption = addinVersion;
                // MOTD
                if (User.MOTD != null)
                {
                    adxRibbonTab1.Caption += " [" + User.MOTD.Text + "]";
                }

                // Version
                if (User.LatestAddinInfo != null)
                {
                    string[] ourVersion = addinVersion.Split('.');
                    string[] lastVersion = User.LatestAddinInfo.Text.Split('.');
                    if (ourVersion.Length == 4 && lastVersion.Length == 3)
                    {
                        // Int32.Parse throws on a non-numeric part; GetInfoOptions catches that.
                        int ourMajor = Int32.Parse(ourVersion[0]);
                        int ourMinor = Int32.Parse(ourVersion[1]);
                        int ourPatch = Int32.Parse(ourVersion[2]);

                        int lastMajor = Int32.Parse(lastVersion[0]);
                        int lastMinor = Int32.Parse(lastVersion[1]);
                        int lastPatch = Int32.Parse(lastVersion[2]);
                        if (
                            lastMajor > ourMajor ||
                            lastMajor == ourMajor && lastMinor > ourMinor ||
                            lastMajor == ourMajor && lastMinor == ourMinor && lastPatch > ourPatch
                            )
                        {
                            // ".0" is appended so the three-part latest version reads like the
                            // four-part local one.
                            adxRibbonGroup1.Caption += " (" + Properties.Resources.NewestVersion + ":" + User.LatestAddinInfo.Text + ".0)";
                            adxRibbonTab1.Caption += " [" + Properties.Resources.NewerVersionExistsShort + "]";
                        }
                    }
                }
            }
            else
            {
                adxRibbonTab1.Caption += " [" + Properties.Resources.NotLoggedIn + "]";
            }
        }

        /// <summary>
        /// The new pressed state is written to User and persisted immediately; the send handler
        /// reads User.AskForAllMails on the next send.
        /// </summary>
        private void AdxRibbonCheckBox1_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            User.AskForAllMails = pressed;
            User.SaveToRegistry();
        }

        /// <summary>
        /// Stored the same way as the first checkbox.
        /// </summary>
        private void AdxRibbonCheckBox2_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            User.SendAllMailsSecure = pressed;
            User.SaveToRegistry();
        }

        /// <summary>
        /// Lets the explorer's ComposeForm refresh itself when the explorer window gains focus;
        /// users without API access are skipped.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerActivate(object sender, object explorer)
        {
            if (!User.GotAccess())
                return;
            try
            {
                if (explorer != null)
                {
                    ComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(explorer) as ComposeForm;
                    if (composeForm != null)
                        composeForm.ActivateExplorer();
                }
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Shows the encryption info in the current ComposeForm when an inline reply opens. If the
        /// form is not yet active, it waits 500 ms on the UI thread and then shows the info anyway.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerInlineResponse(object sender, object itemObject)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.MailItem mail = itemObject as Microsoft.Office.Interop.Outlook.MailItem;
                if (mail != null)
                {
                    ComposeForm composeForm = adxOlFormsCollectionItem1.GetCurrentForm() as ComposeForm;
                    if (composeForm != null)
                    {
                        if (composeForm.Active)
                            composeForm.ShowEncryptedInfo(mail, false);
                        else
                        {
                            System.Threading.Thread.Sleep(500);
                            composeForm.ShowEncryptedInfo(mail, false);
                        }
                    }
                    if (mail != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(mail);
                }
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Hides the info panel in the form tied to the closing inline response's source object.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerInlineResponseCloseEx(object sender, object sourceObject)
        {
            try
            {
                ComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(sourceObject) as ComposeForm;
                if (composeForm != null)
                    composeForm.HideEncryptedInfo();
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Passes the mail to ComposeForm only when exactly one MailItem is selected; Outlook
        /// collections are 1-based, hence index 1. Both the item and the Selection are released
        /// after use.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerSelectionChange(object sender, object explorer)
        {
            if (!User.GotAccess())
                return;

            try
            {
                if (explorer is Microsoft.Office.Interop.Outlook.Explorer)
                {
                    Microsoft.Office.Interop.Outlook.Explorer objExplorer = explorer as Microsoft.Office.Interop.Outlook.Explorer;
                    if (objExplorer.Selection != null)
                    {
                        Microsoft.Office.Interop.Outlook.Selection objSelection = objExplorer.Selection;
                        if (objSelection.Count == 1 && objSelection[1] is Microsoft.Office.Interop.Outlook.MailItem)
                        {
                            Microsoft.Office.Interop.Outlook.MailItem item = objSelection[1] as Microsoft.Office.Interop.Outlook.MailItem;
                            ComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(explorer) as ComposeForm;
                            if (composeForm != null)
                                composeForm.NewMailSelected(item);
                            if (item != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                        }
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(objSelection);
                    }
                }
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Unlike NewInspector, this handler asks the forms collection to apply the form when the
        /// inspector has none yet, then fetches it again. This way a message inspector always gets
        /// its ComposeForm activated with the current mail.
        /// </summary>
        private void AdxOutlookAppEvents1_InspectorActivate(object sender, object inspector, string folderName)
        {
            if (!User.GotAccess())
                return;

            try
            {
                if (inspector is Microsoft.Office.Interop.Outlook.Inspector)
                {
                    Microsoft.Office.Interop.Outlook.Inspector objInspector = inspector as Microsoft.Office.Interop.Outlook.Inspector;
                    if (objInspector.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem)
                    {
                        Microsoft.Office.Interop.Outlook.MailItem mail = objInspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
                        ADXOlForm form = adxOlFormsCollectionItem1.GetForm(inspector);
                        if (form == null)
                            adxOlFormsCollectionItem1.ApplyTo(inspector);
                        form = adxOlFormsCollectionItem1.GetForm(inspector);
                        if (form != null)
                        {
                            ComposeForm composeForm = form as ComposeForm;
                            if (composeForm != null)
                                composeForm.ActivateInspector(mail);
                        }
                        if (mail != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(mail);
                    }
                }
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Has no access check or try/catch, so the form is torn down even for users without API
        /// access; errors from DeInit reach the event source.
        /// </summary>
        private void AdxOutlookAppEvents1_InspectorClose(object sender, object inspector, string folderName)
        {
            ComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(inspector) as ComposeForm;
            if (composeForm != null)
                composeForm.DeInit();
        }

        /// <summary>
        /// Activates an existing ComposeForm for a newly opened message inspector; when the form
        /// does not exist yet, InspectorActivate creates it later.
        /// </summary>
        private void AdxOutlookAppEvents1_NewInspector(object sender, object inspector, string folderName)
        {
            if (!User.GotAccess())
                return;

            try
            {
                if (inspector is Microsoft.Office.Interop.Outlook.Inspector)
                {
                    Microsoft.Office.Interop.Outlook.Inspector objInspector = inspector as Microsoft.Office.Interop.Outlook.Inspector;
                    if (objInspector.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem)
                    {
                        Microsoft.Office.Interop.Outlook.MailItem mail = objInspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
                        ComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(inspector) as ComposeForm;
                        if (composeForm != null)
                            composeForm.ActivateInspector(mail);
                        if (mail != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(mail);
                    }
                }
            }
            catch (Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Builds a plain-text diagnostic report and opens it as a prefilled support mail. The
        /// report covers the OS, the Outlook version and cultures, the installed COM add-ins, this
        /// add-in's version, location and referenced assemblies, the API URL, API access and the
        /// log contents.
        /// </summary>
        private void AdxRibbonButton1_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            try
            {
                System.Text.StringBuilder log = new System.Text.StringBuilder();
                log.AppendLine("OS: " + Environment.OSVersion.ToString());
                log.AppendLine("Outlook: " + OutlookApp.Version.ToString() + $" [{Thread.CurrentThread.CurrentUICulture.Name}, {System.Globalization.CultureInfo.CurrentCulture.Name}]");
                foreach (COMAddIn item in OutlookApp.COMAddIns)
                {
                    log.AppendLine(" - Addin: " + item.Description);
                }

                // Failures while reading the assembly details are swallowed, so the rest of the
                // report is still built.
                try
                {
                    var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    log.AppendLine("Vellevio: " + FileVersionInfo.GetVersionInfo(executingAssembly.Location).ProductVersion.ToString());
                    log.AppendLine("Installed Location: " + System.IO.Directory.GetParent(executingAssembly.Location));
                    foreach (var assembly in typeof(AddinModule).Assembly.GetReferencedAssemblies())
                    {
                        log.AppendLine(" - Dll: " + assembly.Name + " (" + assembly.Version + ")");
                    }
                }
                catch
                { }
                log.AppendLine("API server: " + API_URL);
                // Throws if User was never created; the outer catch then logs it and no mail
                // opens.
                log.AppendLine("User API Access: " + User.GotAccess().ToString());

                log.AppendLine("");
                log.AppendLine("Log: ");
                log.AppendLine(MLog.ReadLog());

                // Display(true) is modal, so the handler returns only after the user closes the
                // support mail.
                Microsoft.Office.Interop.Outlook.ApplicationClass application = new Microsoft.Office.Interop.Outlook.ApplicationClass();
                Microsoft.Office.Interop.Outlook.MailItem newMail = (Microsoft.Office.Interop.Outlook.MailItem)application.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
                newMail.Subject = "Vellevio Support Mail";
                newMail.To = "support@vendor.example";
                newMail.Body = log.ToString();
                newMail.Display(true);
            }
            catch (Exception ex)
            {
                MLog.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Tracks whether the explorer now shows its store's default Sent folder by comparing
        /// EntryIDs.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerFolderSwitch(object sender, object explorer)
        {
            try
            {
                // Reset first, so any failure below, including an explorer that is not an
                // Explorer, leaves the flag false.
                CurrentlyInSent = false;
                Microsoft.Office.Interop.Outlook.MAPIFolder folder = (explorer as Microsoft.Office.Interop.Outlook.Explorer).CurrentFolder;
                if (folder != null && folder.Store != null)
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder sentFolder = folder.Store.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
                    if (sentFolder != null)
                        CurrentlyInSent = folder.EntryID == sentFolder.EntryID;
                }
            }
            catch (Exception ex)
            {
                MLog.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Disposing the container also disposes every designer component registered in it,
        /// including the ribbon controls and the forms manager.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Add-in Express automatic code
        // Required by Add-in Express - do not modify
        // the methods within this region

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this.adxOutlookAppEvents1 = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            this.adxRibbonTab1 = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonCheckBox1 = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxRibbonCheckBox2 = new AddinExpress.MSO.ADXRibbonCheckBox(this.components);
            this.adxRibbonButton1 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxOlFormsManager1 = new AddinExpress.OL.ADXOlFormsManager(this.components);
            this.adxOlFormsCollectionItem1 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.adxOlFormsCollectionItem2 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            // 
            // adxOutlookAppEvents1
            // 
            this.adxOutlookAppEvents1.ItemSend += new AddinExpress.MSO.ADXOlItemSend_EventHandler(this.AdxOutlookAppEvents1_ItemSend);
            this.adxOutlookAppEvents1.NewInspector += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.AdxOutlookAppEvents1_NewInspector);
            this.adxOutlookAppEvents1.InspectorActivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.AdxOutlookAppEvents1_InspectorActivate);
            this.adxOutlookAppEvents1.InspectorClose += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.AdxOutlookAppEvents1_InspectorClose);
            this.adxOutlookAppEvents1.ExplorerActivate += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.AdxOutlookAppEvents1_ExplorerActivate);
            this.adxOutlookAppEvents1.ExplorerFolderSwitch += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.AdxOutlookAppEvents1_ExplorerFolderSwitch);
            this.adxOutlookAppEvents1.ExplorerSelectionChange += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.AdxOutlookAppEvents1_ExplorerSelectionChange);
            this.adxOutlookAppEvents1.ExplorerInlineResponse += new AddinExpress.MSO.ADXOlExplorerInlineResponse_EventHandler(this.AdxOutlookAppEvents1_ExplorerInlineResponse);
            this.adxOutlookAppEvents1.ExplorerInlineResponseCloseEx += new AddinExpress.MSO.ADXOlExplorerInlineResponseCloseEx_EventHandler(this.AdxOutlookAppEvents1_ExplorerInlineResponseCloseEx);
            // 
            // adxRibbonTab1
            // 
            resources.ApplyResources(this.adxRibbonTab1, "adxRibbonTab1");
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup1);
            this.adxRibbonTab1.Id = "adxRibbonTab_b9cb6a3a62114474bce29a03a0b4da9a";
            this.adxRibbonTab1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup1
            // 
            resources.ApplyResources(this.adxRibbonGroup1, "adxRibbonGroup1");
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonCheckBox1);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonCheckBox2);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton1);
            this.adxRibbonGroup1.Id = "adxRibbonGroup_4b0da05ea9674a2a835d49a2f813c2ca";
            this.adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonCheckBox1
            // 
            resources.ApplyResources(this.adxRibbonCheckBox1, "adxRibbonCheckBox1");
            this.adxRibbonCheckBox1.Id = "adxRibbonCheckBox_5c910f5f62e545eca87bca2d861f2833";
            this.adxRibbonCheckBox1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonCheckBox1.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.AdxRibbonCheckBox1_OnClick);
            // 
            // adxRibbonCheckBox2
            // 
            resources.ApplyResources(this.adxRibbonCheckBox2, "adxRibbonCheckBox2");
            this.adxRibbonCheckBox2.Id = "adxRibbonCheckBox_4a4d9c54056643da8080eb0d12895035";
            this.adxRibbonCheckBox2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonCheckBox2.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.AdxRibbonCheckBox2_OnClick);
            // 
            // adxRibbonButton1
            // 
            resources.ApplyResources(this.adxRibbonButton1, "adxRibbonButton1");
            this.adxRibbonButton1.Id = "adxRibbonButton_d210d141a29449f497935c43d99521b2";
            this.adxRibbonButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton1.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.AdxRibbonButton1_OnClick);
            // 
            // adxOlFormsManager1
            // 
            this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem1);
            this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem2);
            this.adxOlFormsManager1.OnInitialize += new AddinExpress.OL.ADXOlFormsManager.OnComponentInitialize_EventHandler(this.AdxOlFormsManager1_OnInitialize);
            this.adxOlFormsManager1.SetOwner(this);
            // 
            // adxOlFormsCollectionItem1
            // 
            this.adxOlFormsCollectionItem1.Cached = AddinExpress.OL.ADXOlCachingStrategy.olCachedForItemType;
            this.adxOlFormsCollectionItem1.ExplorerAllowedDropRegions = AddinExpress.OL.ADXOlExplorerAllowedDropRegions.olExplorerLowerFormRegion;
            this.adxOlFormsCollectionItem1.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.olMail;
            this.adxOlFormsCollectionItem1.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.olLowerRight;
            this.adxOlFormsCollectionItem1.FormClassName = "DorreBex.ComposeForm";
            this.adxOlFormsCollectionItem1.InspectorAllowedDropRegions = AddinExpress.OL.ADXOlInspectorAllowedDropRegions.olInspectorTopFormRegion;
            this.adxOlFormsCollectionItem1.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.olMessage;
            this.adxOlFormsCollectionItem1.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.olTop;
            this.adxOlFormsCollectionItem1.RegionBorder = AddinExpress.OL.ADXRegionBorderStyle.olNone;
            this.adxOlFormsCollectionItem1.Splitter = AddinExpress.OL.ADXOlSplitterBehavior.olAuto;
            // 
            // adxOlFormsCollectionItem2
            // 
            this.adxOlFormsCollectionItem2.Cached = AddinExpress.OL.ADXOlCachingStrategy.olCachedForItemType;
            this.adxOlFormsCollectionItem2.ExplorerAllowedDropRegions = AddinExpress.OL.ADXOlExplorerAllowedDropRegions.olExplorerStatusBar;
            this.adxOlFormsCollectionItem2.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.olMail;
            this.adxOlFormsCollectionItem2.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.olStatusBar;
            this.adxOlFormsCollectionItem2.FormClassName = "DorreBex.StatusForm";
            this.adxOlFormsCollectionItem2.InspectorAllowedDropRegions = AddinExpress.OL.ADXOlInspectorAllowedDropRegions.olInspectorStatusBar;
            this.adxOlFormsCollectionItem2.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.olMessage;
            this.adxOlFormsCollectionItem2.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.olBottom;
            this.adxOlFormsCollectionItem2.InspectorMode = AddinExpress.OL.ADXOlInspectorMode.olInspectorModeNonModal;
            this.adxOlFormsCollectionItem2.RegionBorder = AddinExpress.OL.ADXRegionBorderStyle.olNone;
            this.adxOlFormsCollectionItem2.Splitter = AddinExpress.OL.ADXOlSplitterBehavior.olAuto;
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.RegisterForAllUsers = true;
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);

        }




        #endregion
    }
}
