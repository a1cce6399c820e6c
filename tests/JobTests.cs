/*
 * Each test here drives one job of the add-in end to end through a Session, opened in a using
 * block so that its App, Module, Pane and StatusLine are disposed when the test ends. Settings
 * such as askForAllMails or sendAllMailsSecure are passed to the Session constructor before the
 * add-in starts. The tests act through s.App with NewMail, Send, Receive, SwitchFolder and Select.
 * They then read the results back as mail user properties, headers of sent mails, ribbon states
 * and controls that Session.Control finds by name in the pane, the status line or a dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorreBex.Properties;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;

namespace DorreBex.Tests
{
    /// <summary>One test for each job of the add-in, from Outlook's events to what reaches the service.</summary>
    public class JobTests
    {
        [Fact]
        public void RegistersWithOutlookAndIsLoadedFromThere()
        {
            // Registration has to come before the host loads add-ins. The finally block
            // unregisters even when an assertion fails, so a failed run leaves no registry entry
            // behind for later tests.
            AddinModule.AddinRegister(typeof(AddinModule));
            try
            {
                var app = new Microsoft.Office.Interop.Outlook.Application();
                var loaded = OutlookHost.Program.LoadAddins(app);
                Assert.IsType<AddinModule>(loaded.Single());
                Assert.Equal("DorreBex", app.COMAddIns.Single().Description);
                loaded.Single().Dispose();
            }
            finally
            {
                AddinModule.AddinUnregister(typeof(AddinModule));
            }
            // This check runs after unregistering and outside the try, so the test passes only
            // when the add-in's key under AddinsKey is gone.
            Assert.Null(Registry.CurrentUser.OpenSubKey(AddinExpress.MSO.ADXAddinModule.AddinsKey + "VellevioSimpleAddin.AddinModule"));
        }

        [Fact]
        public void StartReadsSettingsAndShowsTheServiceNotices()
        {
            using (var s = new Session(askForAllMails: true))
            {
                Assert.Equal(Session.Url, s.Module.API_URL);
                // askForAllMails: true must show as a pressed check box, while the setting that
                // was not passed stays off.
                Assert.True(((AddinExpress.MSO.ADXRibbonCheckBox)s.Ribbon("Ask before each mail")).Pressed);
                Assert.False(((AddinExpress.MSO.ADXRibbonCheckBox)s.Ribbon("Send all mails protected")).Pressed);
                Assert.Equal("Vellevio [Maintenance on Sunday, 02:00 to 04:00] [" + Resources.NewerVersionExistsShort + "]", s.Caption("ADXRibbonTab"));
                Assert.Equal("1.0.0.0 (" + Resources.NewestVersion + ":1.1.0.0)", s.Caption("ADXRibbonGroup"));
            }
            // With no access key the tab shows only the not-logged-in notice and none of the
            // service notices.
            using (var s = new Session(accessKey: null))
                Assert.Equal("Vellevio [" + Resources.NotLoggedIn + "]", s.Caption("ADXRibbonTab"));
        }

        [Fact]
        public void AskBeforeEachMailIsStored()
        {
            using (var s = new Session())
            {
                // Each click toggles the setting. A fresh VellevioUser reads it back, so the value
                // must be stored and not just held in the ribbon.
                s.Ribbon("Ask before each mail").Click();
                Assert.True(new VellevioUser().AskForAllMails);
                s.Ribbon("Ask before each mail").Click();
                Assert.False(new VellevioUser().AskForAllMails);
            }
        }

        [Fact]
        public void SendAllMailsProtectedIsStoredAndProtectsNewMails()
        {
            using (var s = new Session())
            {
                // Once the option is on, a new mail is marked protected straight away with the
                // default title and queues. The pane button then offers the opposite action,
                // sending unencrypted.
                s.Ribbon("Send all mails protected").Click();
                Assert.True(new VellevioUser().SendAllMailsSecure);
                MailItem mail = s.App.NewMail("alice@example.com", "Hello");
                Assert.Equal(true, Session.Property(mail, "VellevioMail"));
                Assert.Equal("Vellevio", Session.Property(mail, "VellevioTitle"));
                Assert.Equal("cert,notification", Session.Property(mail, "VellevioMailQueues"));
                Assert.Equal(Resources.ButtonSendUnencryptedText, Session.Control<Button>(s.Pane, "buttonEncrypt").Text);
            }
        }

        [Fact]
        public void SupportMailCarriesServerAccessAndLog()
        {
            using (var s = new Session())
            {
                // Console.Out is swapped to capture the support mail's text. It is restored in
                // finally so that later tests write to the real console again.
                TextWriter console = Console.Out;
                var shown = new StringWriter();
                Console.SetOut(shown);
                try { s.Ribbon("Support mail").Click(); }
                finally { Console.SetOut(console); }
                // The captured text must name the support recipient, the API server URL, whether
                // the user has API access, and the log.
                Assert.Contains("To: support@vendor.example", shown.ToString());
                Assert.Contains("API server: " + Session.Url, shown.ToString());
                Assert.Contains("User API Access: True", shown.ToString());
                Assert.Contains("Log: ", shown.ToString());
            }
        }

        [Fact]
        public void ComposePaneStoresTheUsersChoice()
        {
            using (var s = new Session())
            {
                // A new mail opens the pane but leaves VellevioMail unset until the user chooses.
                MailItem mail = s.App.NewMail("alice@example.com", "Hello");
                Assert.True(s.Pane.Visible);
                Assert.Null(Session.Property(mail, "VellevioMail"));
                // The first click protects the mail: VellevioMail becomes true and
                // VellevioNoEncryption false.
                Session.Control<Button>(s.Pane, "buttonEncrypt").PerformClick();
                Assert.Equal(true, Session.Property(mail, "VellevioMail"));
                Assert.Equal(false, Session.Property(mail, "VellevioNoEncryption"));
                // Choosing a delivery option stores its title, and its queue list with the chosen
                // queue ahead of cert.
                Session.Control<ComboBox>(s.Pane, "comboBoxDelivery").SelectedItem = "Whatsapp";
                Assert.Equal("Whatsapp", Session.Property(mail, "VellevioTitle"));
                Assert.Equal("whatsapp,cert", Session.Property(mail, "VellevioMailQueues"));
                // A second click turns protection off, sets the opt-out flag and disables the
                // delivery choice.
                Session.Control<Button>(s.Pane, "buttonEncrypt").PerformClick();
                Assert.Equal(false, Session.Property(mail, "VellevioMail"));
                Assert.Equal(true, Session.Property(mail, "VellevioNoEncryption"));
                Assert.False(Session.Control<ComboBox>(s.Pane, "comboBoxDelivery").Enabled);

                // The pane follows the current item: hidden for a received mail in the inbox,
                // shown for a reply being composed, and hidden again after discarding it.
                s.App.Close();
                s.App.Receive("bob@example.org", "Question");
                s.App.SwitchFolder(OlDefaultFolders.olFolderInbox);
                Assert.False(s.Pane.Visible);
                s.App.Reply();
                Assert.True(s.Pane.Visible);
                s.App.Discard();
                Assert.False(s.Pane.Visible);

                // A mail protected by an older version carries the older property.
                s.App.Receive("bob@example.org", "Old").UserProperties.Add("EncryptedMail", OlUserPropertyType.olYesNo, false, 1).Value = true;
                // The pane shows when the second inbox item is selected, so the older
                // EncryptedMail property is enough to show it.
                s.App.Select(2);
                Assert.True(s.Pane.Visible);
            }
        }

        [Fact]
        public void ProtectedMailIsCheckedAgainstItsRecipients()
        {
            using (var s = new Session(sendAllMailsSecure: true))
            {
                // With sendAllMailsSecure on, the mail to both addresses goes out carrying the
                // chosen option.
                s.App.NewMail("alice@example.com,bob@example.org", "Hello");
                Session.Control<ComboBox>(s.Pane, "comboBoxDelivery").SelectedItem = "Whatsapp";
                MailItem sent = s.App.Send();
                Assert.True(sent.Sent);
                // The sent mail carries headers for protection and queues, and a UID header that
                // matches the VellevioUID property; it is also marked VellevioChecked.
                Assert.Equal("true", Session.Header(sent, "X-Vellevio-Encrypt"));
                Assert.Equal("whatsapp,cert", Session.Header(sent, "X-Vellevio-Queues"));
                Assert.Equal(Session.Header(sent, "X-Vellevio-UID"), Session.Property(sent, "VellevioUID"));
                Assert.Equal(true, Session.Property(sent, "VellevioChecked"));

                // For the third address alone, Send returns null and the pane shows CantLabel.
                // Ticking checkBoxIgnoreDelivery then lets the same mail go out, but without
                // VellevioChecked.
                MailItem mail = s.App.NewMail("carol@example.net", "Hi");
                Session.Control<ComboBox>(s.Pane, "comboBoxDelivery").SelectedItem = "Whatsapp";
                Assert.Null(s.App.Send());
                Assert.Equal(Resources.CantLabel, Session.Control<Label>(s.Pane, "labelInfo").Text);
                Session.Control<CheckBox>(s.Pane, "checkBoxIgnoreDelivery").Checked = true;
                Assert.Same(mail, s.App.Send());
                Assert.Null(Session.Property(mail, "VellevioChecked"));
            }
        }

        [Fact]
        public void UnprotectedMailIsMarkedOnlyForExternalRecipients()
        {
            using (var s = new Session())
            {
                // An internet recipient next to an exchange: one still gets the encrypt header as
                // "false". A mail to the exchange: recipient alone gets no headers at all.
                s.App.NewMail("alice@example.com,exchange:erin@example.com");
                Assert.Equal("false", Session.Header(s.App.Send(), "X-Vellevio-Encrypt"));
                s.App.NewMail("exchange:erin@example.com");
                Assert.Empty(Microsoft.Office.Interop.Outlook.Application.Headers(s.App.Send()));

                // A plain internet recipient without an SMTP address property is external too.
                s.App.Gateway = null;
                // The address is added after NewMail, with Gateway cleared.
                s.App.NewMail("exchange:erin@example.com").Recipients.Add("dave@example.org");
                Assert.Equal("false", Session.Header(s.App.Send(), "X-Vellevio-Encrypt"));
            }
        }

        [Fact]
        public void StatusLineShowsSentProtectedMails()
        {
            using (var s = new Session(sendAllMailsSecure: true))
            {
                s.App.NewMail("alice@example.com", "Hello");
                MailItem sent = s.App.Send();
                s.App.Receive("alice@example.com", "Re: Hello");
                // The status line is hidden for the reply in the inbox. For the sent protected
                // mail it is shown in light yellow while no status is known, with the title and
                // queues in its label.
                s.App.SwitchFolder(OlDefaultFolders.olFolderInbox);
                Assert.False(s.StatusLine.Visible);
                s.App.SwitchFolder(OlDefaultFolders.olFolderSentMail);
                Assert.True(s.StatusLine.Visible);
                Assert.Equal(Resources.SentEncrypted + " (Vellevio = cert,notification)", Session.Control<Label>(s.StatusLine, "encryptMailStatusLabel").Text);
                Assert.Equal(Color.LightYellow, s.StatusLine.BackColor);

                // Fetching the status stores it on the mail, so selecting the item again repaints
                // the line in (192, 255, 192).
                Assert.True(new StatusInfoForm(s.Module.User, sent, (string)Session.Property(sent, "VellevioUID")).ShowInfoAsync().Result);
                s.App.Select(1);
                Assert.Equal(Color.FromArgb(192, 255, 192), s.StatusLine.BackColor);

                // SetText may be called from another thread.
                Control.CheckForIllegalCrossThreadCalls = true;
                try { Task.Run(() => s.StatusLine.SetText(Color.FromArgb(255, 192, 192), Resources.SentEncrypted)).Wait(); }
                finally { Control.CheckForIllegalCrossThreadCalls = false; }
                // The colour change lands only when the message loop runs, so the lambda pumps
                // pending messages and reports whether the red channel has reached 255.
                Session.Until(() => { System.Windows.Forms.Application.DoEvents(); return s.StatusLine.BackColor.R == 255; });
                Assert.Equal(Color.FromArgb(255, 192, 192), s.StatusLine.BackColor);
            }
        }

        [Fact]
        public void StatusDialogListsEachRecipientsEvents()
        {
            using (var s = new Session(sendAllMailsSecure: true))
            {
                s.App.NewMail("alice@example.com,carol@example.net", "Hello");
                Session.Control<ComboBox>(s.Pane, "comboBoxDelivery").SelectedItem = "Whatsapp";
                // Ticking checkBoxIgnoreDelivery lets the mail to both addresses go out, unlike
                // the blocked send in ProtectedMailIsCheckedAgainstItsRecipients.
                Session.Control<CheckBox>(s.Pane, "checkBoxIgnoreDelivery").Checked = true;
                MailItem sent = s.App.Send();
                var dialog = new StatusInfoForm(s.Module.User, sent, (string)Session.Property(sent, "VellevioUID"));
                Assert.True(dialog.ShowInfoAsync().Result);
                var grid = Session.Control<DataGridView>(dialog, "dataGridView");
                // In the simplified view each recipient gets one row, second address first. That
                // row shows the failed state and the other row the delivered text.
                Assert.Equal(new[] { "carol@example.net", "alice@example.com" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                Assert.StartsWith(Resources.StatusFailedAs + " 'whatsapp' [ ", (string)grid.Rows[0].Cells[1].Value);
                Assert.Equal(Resources.StatusDeliveredAs + " 'whatsapp' [ Delivered to alice@example.com by whatsapp ]\n", grid.Rows[1].Cells[1].Value);
                // The events come newest first, so the last one is alice's first.
                Assert.Equal("1", Session.Property(sent, "VellevioStatus"));

                // Unchecking checkBoxSimplified lists every event as its own row: three here, the
                // third holding the queued event in column 2.
                Session.Control<CheckBox>(dialog, "checkBoxSimplified").Checked = false;
                Assert.Equal(3, grid.Rows.Count);
                Assert.Equal(Resources.StatusQueuedAs + " 'whatsapp'\n", grid.Rows[2].Cells[2].Value);
                dialog.Dispose();
            }
        }
    }
}
