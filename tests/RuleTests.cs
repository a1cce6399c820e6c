/*
 * These tests pin down the rules the jobs rest on: reading the delivery-options reply, layered
 * registry settings, expanding recipient lists, the wording and colours of statuses, comparing
 * versions, wrapping the log, and small text helpers. FixedServer answers with one fixed status
 * code and body at its Url. UserOf sets API_URL on a fresh AddinModule and then builds a
 * VellevioUser, and the tests rely on that user calling the server at that URL. Tests that write
 * to the registry clear both hives in finally.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DorreBex.Properties;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;

namespace DorreBex.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The reply holds one complete delivery entry, one without queues and one without a title.
        /// VERSION in the addin block is replaced by the version tests.
        /// </summary>
        private const string Delivered = "{\"success\":true,\"delivery\":[{\"title\":\"A\",\"queues\":\"a\"},{\"title\":\"B\"},{\"queues\":\"c\"}]," +
            "\"motd\":{\"version\":1,\"text\":\"hi\"},\"addin\":{\"version\":1,\"text\":\"VERSION\"}}";

        /// <summary>
        /// Sets the URL through a new AddinModule before creating the user, then gives the user the
        /// session's access key.
        /// </summary>
        private static VellevioUser UserOf(string url)
        {
            new AddinModule().API_URL = url;
            return new VellevioUser { AccessKey = Session.AccessKey };
        }

        [Fact]
        public void DeliveryOptionsSkipIncompleteEntriesAndFailOnRejectedKeys()
        {
            using (var server = new FixedServer(200, Delivered))
            {
                VellevioUser user = UserOf(server.Url);
                // Only the complete entry is kept, after a leading null slot, so both arrays hold
                // two items.
                Assert.True(user.ApiCustomerDeliveryOptions().Result.Success);
                Assert.Equal(new string[] { null, "A" }, user.deliveryLabels);
                Assert.Equal(new string[] { null, "a" }, user.deliveryPrio);
            }
            // Status 488 fails the call even though the body says success, and Delivery stays
            // null.
            using (var server = new FixedServer(488, "{\"success\":true,\"delivery\":[]}"))
            {
                ResponseDelivery answer = UserOf(server.Url).ApiDeliveryOptions(new[] { "alice@example.com" }).Result;
                Assert.False(answer.Success);
                Assert.Null(answer.Delivery);
            }
            // A wrong access key against the session's server is refused in the same way.
            VellevioUser stranger = UserOf(Session.Url);
            stranger.AccessKey = "wrong";
            ResponseDelivery refused = stranger.ApiDeliveryOptions(new[] { "alice@example.com" }).Result;
            Assert.False(refused.Success);
            Assert.Null(refused.Delivery);
        }

        [Fact]
        public void UserSettingsOverrideMachineSettingsAndBadValuesAreSkipped()
        {
            try
            {
                // The user key is deleted first, so only the machine values and the ones set below
                // apply.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\DorreBex", false);
                using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DorreBex"))
                {
                    machine.SetValue("URL", "http://machine.example/api");
                    machine.SetValue("AccessKey", "machine-key");
                }
                // The user URL overrides the machine URL, while the key falls back to the
                // machine's. The unparsable "maybe" leaves AskForAllMails false, and "true" is
                // read for LookupIncludeExchangeUsers.
                Session.Settings(("URL", "http://user.example/api"), ("AskForAllMails", "maybe"), ("LookupIncludeExchangeUsers", "true"));
                var user = new VellevioUser();
                Assert.Equal("http://user.example/api", user.ApiURL);
                Assert.Equal("machine-key", user.AccessKey);
                Assert.False(user.AskForAllMails);
                Assert.True(user.LookupIncludeExchangeUsers);
            }
            finally
            {
                // With false as the second argument, DeleteSubKeyTree does not throw when the key
                // is already absent.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DorreBex", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\DorreBex", false);
            }
        }

        /// <summary>
        /// Builds an address entry whose name and address are the same string, with the given
        /// entries as its members.
        /// </summary>
        private static AddressEntry Entry(string address, OlAddressEntryUserType type, params AddressEntry[] members)
        {
            var entry = new AddressEntry { Name = address, Address = address, AddressEntryUserType = type };
            entry.Members.AddRange(members);
            return entry;
        }

        [Fact]
        public void RecipientListsAreExpandedAndExchangeUsersHidden()
        {
            var mail = new MailItem(new Microsoft.Office.Interop.Outlook.Application());
            var inner = Entry("inner-list", OlAddressEntryUserType.olExchangeDistributionListAddressEntry, Entry("nested@example.com", OlAddressEntryUserType.olSmtpAddressEntry));
            mail.Recipients.Add("x").AddressEntry = Entry("list", OlAddressEntryUserType.olExchangeDistributionListAddressEntry, Entry("member@example.com", OlAddressEntryUserType.olSmtpAddressEntry), inner);
            mail.Recipients.Add("y").AddressEntry = Entry("contacts", OlAddressEntryUserType.olOutlookDistributionListAddressEntry, Entry("contact@example.com", OlAddressEntryUserType.olSmtpAddressEntry));
            mail.Recipients.Add("exchange:frank@example.com").Resolve();

            // Both list kinds are expanded in member order, with the nested list's member in place
            // of the nested list. The resolved exchange: recipient stays a single entry whose
            // Email is "exchange".
            Assert.Equal(new[] { "member@example.com", "nested@example.com", "contact@example.com", "exchange" },
                mail.GetRecipientsAsList(false, 5).Select(r => r.Email));

            // With true, the exchange user's SMTP address is returned, and the result stays the
            // same after PrimarySmtpAddress is changed.
            var erin = new Microsoft.Office.Interop.Outlook.Recipients().Add("exchange:erin@example.com").AddressEntry;
            Assert.Equal("erin@example.com", ExtendedMailItem.GetSMTPForSingleEntry(erin, true, 5).Email);
            erin.ExchangeUser.PrimarySmtpAddress = "erin@elsewhere.example";
            Assert.Equal("erin@example.com", ExtendedMailItem.GetSMTPForSingleEntry(erin, true, 5).Email);
        }

        /// <summary>
        /// The server sends four events: two for a@x, one for b@x, then one more for a@x, which
        /// carries im_status NOT-FOUND.
        /// </summary>
        private const string Events = "{\"success\":true,\"status\":[" +
            "{\"recipient\":\"a@x\",\"event_name\":\"cert_sent\",\"description\":\"ok\",\"im_status\":\"2\"}," +
            "{\"recipient\":\"a@x\",\"event_name\":\"cert_queued\",\"im_status\":\"1\"}," +
            "{\"recipient\":\"b@x\",\"event_name\":\"whats_app_requeued\",\"im_status\":\"3\"}," +
            "{\"recipient\":\"a@x\",\"event_name\":\"sms_failed\",\"description\":\"no number\",\"im_status\":\"NOT-FOUND\"}]}";

        [Fact]
        public void StatusDialogGroupsRunsAndWordsEachEvent()
        {
            using (var server = new FixedServer(200, Events))
            {
                VellevioUser user = UserOf(server.Url);
                var mail = new MailItem(new Microsoft.Office.Interop.Outlook.Application());
                var dialog = new StatusInfoForm(user, mail, "uid");
                Assert.True(dialog.ShowInfoAsync().Result);
                var grid = Session.Control<DataGridView>(dialog, "dataGridView");
                // The simplified view merges consecutive events for the same recipient into one
                // row, so a@x shows twice, split by b@x.
                Assert.Equal(new[] { "a@x", "b@x", "a@x" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                Session.Control<CheckBox>(dialog, "checkBoxSimplified").Checked = false;
                // Each event name is split into a channel and a state, and a channel with an
                // underscore becomes one word. A description, when present, follows in brackets.
                Assert.Equal(new[]
                {
                    Resources.StatusDeliveredAs + " 'cert' [ ok ]\n",
                    Resources.StatusQueuedAs + " 'cert'\n",
                    Resources.StatusRequeuedAs + " 'whatsapp'\n",
                    Resources.StatusFailedAs + " 'sms' [ no number ]\n"
                }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[2].Value));
                // The stored VellevioStatus is the im_status of the last event in the list.
                Assert.Equal("NOT-FOUND", mail.UserProperties.Find("VellevioStatus").Value);
                dialog.Dispose();
            }
        }

        /// <summary>
        /// "1" and "7" both give (192, 255, 192) and NOT-FOUND gives (255, 192, 192). "9" leaves
        /// the default light yellow, (255, 255, 224).
        /// </summary>
        [Theory]
        [InlineData("1", 192, 255, 192)]
        [InlineData("7", 192, 255, 192)]
        [InlineData("NOT-FOUND", 255, 192, 192)]
        [InlineData("9", 255, 255, 224)]
        public void StatusLineColourFollowsTheStoredStatus(string status, int red, int green, int blue)
        {
            using (var server = new FixedServer(200, "{\"success\":true,\"status\":[{\"recipient\":\"a@x\",\"event_name\":\"cert_sent\",\"im_status\":\"" + status + "\"}]}"))
            using (var s = new Session(sendAllMailsSecure: true))
            {
                s.App.NewMail("alice@example.com", "Hello");
                MailItem sent = s.App.Send();
                // API_URL is switched after sending, so only the status lookup reaches the fixed
                // server.
                s.Module.API_URL = server.Url;
                Assert.True(new StatusInfoForm(s.Module.User, sent, "uid").ShowInfoAsync().Result);
                s.App.SwitchFolder(OlDefaultFolders.olFolderSentMail);
                // Colours are compared through ToArgb, because a named colour and an unnamed one
                // with the same channels are not equal as Color values.
                Assert.Equal(Color.FromArgb(red, green, blue).ToArgb(), s.StatusLine.BackColor.ToArgb());
            }
        }

        [Fact]
        public void StatusButtonWithNoStatusFoundTurnsTheLineRed()
        {
            using (var s = new Session(sendAllMailsSecure: true))
            {
                s.App.Gateway = null;
                s.App.NewMail("alice@example.com", "Hello");
                s.App.Send();
                s.App.SwitchFolder(OlDefaultFolders.olFolderSentMail);
                // The answer to the message box is set up before the click that shows it; the
                // result tells whether a box was answered.
                var answered = Session.AnswerMessageBox();
                Session.Control<Button>(s.StatusLine, "refreshButton").PerformClick();
                Assert.True(answered.Result);
                // Messages are pumped until the line leaves light yellow. It must end in (255,
                // 192, 192), stay enabled, and leave no ObjectDisposedException in the log.
                Session.Until(() => { System.Windows.Forms.Application.DoEvents(); return s.StatusLine.BackColor.ToArgb() != Color.LightYellow.ToArgb(); });
                Assert.Equal(Color.FromArgb(255, 192, 192).ToArgb(), s.StatusLine.BackColor.ToArgb());
                Assert.True(s.StatusLine.Enabled);
                Assert.DoesNotContain("ObjectDisposedException", MLog.ReadLog());
            }
        }

        [Fact]
        public void MailWithACertificateIsNotProtectedAgain()
        {
            const string securityFlags = "http://schemas.microsoft.com/mapi/proptag/0x6E010003";
            using (var s = new Session(sendAllMailsSecure: true))
            {
                // Each security-flags value is paired with the log text expected for it.
                foreach (var (flags, logged) in new[] { (1, "Already encrypted with certificate"), (2, "Already signed with certificate") })
                {
                    s.App.NewMail("alice@example.com", "Secret").PropertyAccessor.SetProperty(securityFlags, flags);
                    var answered = Session.AnswerMessageBox();
                    MailItem sent = s.App.Send();
                    Assert.True(answered.Result);
                    // Such a mail goes out after the box is answered, with no headers added.
                    Assert.Empty(Microsoft.Office.Interop.Outlook.Application.Headers(sent));
                    Assert.Contains("Send :: " + logged, MLog.ReadLog());
                }
            }
        }

        /// <summary>
        /// Against the running version, only a higher major, minor or patch counts as newer. A
        /// two-part or non-numeric version never does.
        /// </summary>
        [Theory]
        [InlineData("1.0.1", true)]
        [InlineData("1.1.0", true)]
        [InlineData("2.0.0", true)]
        [InlineData("1.0.0", false)]
        [InlineData("0.9.9", false)]
        [InlineData("2.0", false)]
        [InlineData("1.x.0", false)]
        public void NewerVersionOnlyWhenMajorMinorOrPatchIsHigher(string latest, bool newer)
        {
            // The version is placed in the addin block of the reply the session reads when it
            // starts.
            using (var server = new FixedServer(200, Delivered.Replace("VERSION", latest)))
            using (var s = new Session(url: server.Url))
                Assert.Equal(newer, s.Caption("ADXRibbonTab").Contains(Resources.NewerVersionExistsShort));
        }

        [Fact]
        public void LogKeepsTheNewestMessagesAfterWrapping()
        {
            // 2100 messages go into a log that keeps 2000. ReadLog lists newest first, so the
            // first line is message 2099, the last is message 100, and messages 0 to 99 are gone.
            for (int i = 0; i < 2100; i++)
                MLog.Log("message " + i);
            string[] lines = MLog.ReadLog().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2000, lines.Length);
            Assert.EndsWith(" - message 2099", lines.First());
            Assert.EndsWith(" - message 100", lines.Last());
        }

        /// <summary>
        /// An enum member with no attribute, used to check the fallback.
        /// </summary>
        private enum Plain { Named }

        [Fact]
        public void DescriptionFallsBackToTheMembersName()
        {
            // VellevioQueues yields VellevioMailQueues through the explicit conversion, while
            // Plain.Named falls back to its own name.
            Assert.Equal("VellevioMailQueues", ((Description)MailPropertyType.VellevioQueues).Text);
            Assert.Equal("Named", ((Description)Plain.Named).Text);
        }

        [Fact]
        public void ResponseTextShowsOnlyStringData()
        {
            // Data appears only when set: a string is shown as it is, and any other type only as
            // YES.
            Assert.Equal("{ Success:False, Message:m}", new Response { Message = "m" }.ToString());
            Assert.Equal("{ Success:True, Message:m Data:d}", new Response { Success = true, Message = "m", Data = "d" }.ToString());
            Assert.Equal("{ Success:False, Message:m Data: YES}", new Response { Message = "m", Data = 1 }.ToString());
        }
    }
}
