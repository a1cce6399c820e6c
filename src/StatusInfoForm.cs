/*
 * Shows a mail item's delivery history in a grid. A caller builds the form with a user, a mail
 * item and a pUID, then awaits ShowInfoAsync. ShowInfoAsync fetches the status array through
 * FetchInfoAsync only when none is cached, and rebuilds the grid from that cache on each call. The
 * checkbox picks the layout: a simplified two-column view or a full three-column view. The refresh
 * button refetches before redrawing, the last entry's im_status is written back to the mail item
 * as a user property, and the mail item's COM reference is released when the form closes.
 */
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using DorreBex.Properties;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorreBex
{
    public class StatusInfoForm : Form
    {
        private readonly VellevioUser user;
        /// <summary>
        /// Holds the status entries from the last successful fetch and stays null until then; a
        /// fetch that fails or is skipped leaves the earlier array in place.
        /// </summary>
        private JArray statuses = null;
        private readonly MailItem mailItem;
        private readonly string pUID = String.Empty;

        private System.ComponentModel.IContainer components = null;
        private DataGridView dataGridView;
        private CheckBox checkBoxSimplified;
        private Button buttonRefresh;

        /// <summary>
        /// The other constructor chains here, so the controls exist and their captions come from
        /// resources before the fields are set.
        /// </summary>
        public StatusInfoForm()
        {
            InitializeComponent();
            this.Controls.Add(this.dataGridView);
            this.buttonRefresh.Text = Resources.StatusRefresh;
            this.checkBoxSimplified.Text = Resources.StatusSimplify;
        }

        /// <summary>
        /// With a null mail item the title keeps the value applied from resources instead of the
        /// subject.
        /// </summary>
        public StatusInfoForm(VellevioUser user, MailItem mailItem, string pUID) : this()
        {
            this.user = user;
            this.mailItem = mailItem;
            this.pUID = pUID;
            if (mailItem != null)
            {
                this.Text = "[BETA] " + mailItem.Subject;
            }
        }

        /// <summary>
        /// Returns without calling the service when the user, its AccessKey, pUID or the mail item
        /// is missing. Only a non-null, successful response replaces the cache, and the cast
        /// requires Status to hold a JArray.
        /// </summary>
        private async Task FetchInfoAsync()
        {
            if (user == null || string.IsNullOrEmpty(user.AccessKey))
            {
                return;
            }
            if (string.IsNullOrEmpty(pUID))
            {
                return;
            }
            if (mailItem == null)
            {
                return;
            }

            ResponseStatus result = await user.ApiMailStatus(pUID);
            if (result != null && result.Success)
            {
                statuses = (JArray)result.Status;
            }
        }

        /// <summary>
        /// Fetches only when nothing is cached, so toggling the layout redraws without a network
        /// call. Returns false when no statuses exist, after marking the mail NOT-FOUND, showing a
        /// message and closing the form; otherwise it fills the grid and returns true.
        /// </summary>
        public async Task<bool> ShowInfoAsync()
        {
            if (statuses == null)
            {
                await FetchInfoAsync();
            }
            if (statuses == null)
            {
                MailProperty.SetUserProperty(mailItem, MailPropertyType.VellevioStatus, "NOT-FOUND");
                MessageBox.Show(Resources.MissingText, Resources.TitleImportant);
                this.Close();
                return false;
            }
            SetupDataGridView();

            // In simplified mode a row is added only when the recipient differs from the previous
            // entry's, so consecutive entries collapse to the first one. For example, entries for
            // A, A, B, A give three rows, A, B and A, because repeats that are not adjacent are
            // not merged.
            string last_recipient = "";
            string im_status = string.Empty;
            foreach (var state in statuses)
            {
                string recipient = state["recipient"]?.ToString();
                string event_name = state["event_name"]?.ToString();
                string time = state["created"]?.ToString();
                string description = state["description"]?.ToString();
                // This value is overwritten on every entry, so after the loop it holds the last
                // entry's im_status, which is null when that entry lacks the key.
                im_status = state["im_status"]?.ToString();

                if (this.checkBoxSimplified.Checked)
                {
                    if (last_recipient != recipient)
                    {
                        last_recipient = recipient;
                        string message = "";
                        if (!string.IsNullOrEmpty(event_name))
                        {
                            // The name is lower-cased, then the suffix is removed, then every
                            // remaining underscore is removed. For example, "SMS_Out_Sent" becomes
                            // "sms_out_sent" and then "smsout". A name with none of the four
                            // suffixes yields an empty message, but the entry still gets a row.
                            event_name = event_name.ToLower();
                            if (event_name.EndsWith("_sent"))
                            {
                                message = Resources.StatusDeliveredAs + " '" + event_name.Replace("_sent", "").Replace("_", "") + "' [ " + description + " ]\n";
                            }
                            else if (event_name.EndsWith("_queued"))
                            {
                                message = Resources.StatusQueuedAs + " '" + event_name.Replace("_queued", "").Replace("_", "") + "'\n";
                            }
                            else if (event_name.EndsWith("_requeued") || event_name.EndsWith("_reueued"))
                            {
                                message = Resources.StatusRequeuedAs + " '" + event_name.Replace("_requeued", "").Replace("_reueued", "").Replace("_", "") + "'\n";
                            }
                            else if (event_name.EndsWith("_failed"))
                            {
                                message = Resources.StatusFailedAs + " '" + event_name.Replace("_failed", "").Replace("_", "") + "' [ " + description + " ]\n";
                            }
                        }

                        dataGridView.Rows.Add(recipient, message);
                    }
                }
                else
                {
                    // Full mode adds one row per entry, with its created time, so nothing is
                    // merged; the message follows the same suffix rules as the simplified branch.
                    string message = "";
                    if (!string.IsNullOrEmpty(event_name))
                    {
                        event_name = event_name.ToLower();
                        if (event_name.EndsWith("_sent"))
                        {
                            message = Resources.StatusDeliveredAs + " '" + event_name.Replace("_sent", "").Replace("_", "") + "' [ " + description + " ]\n";
                        }
                        else if (event_name.EndsWith("_queued"))
                        {
                            message = Resources.StatusQueuedAs + " '" + event_name.Replace("_queued", "").Replace("_", "") + "'\n";
                        }
                        else if (event_name.EndsWith("_requeued") || event_name.EndsWith("_reueued"))
                        {
                            message = Resources.StatusRequeuedAs + " '" + event_name.Replace("_requeued", "").Replace("_reueued", "").Replace("_", "") + "'\n";
                        }
                        else if (event_name.EndsWith("_failed"))
                        {
                            message = Resources.StatusFailedAs + " '" + event_name.Replace("_failed", "").Replace("_", "") + "' [ " + description + " ]\n";
                        }
                    }
                    dataGridView.Rows.Add(time, recipient, message);
                }
            }
            // Only a non-empty final im_status overwrites the stored property.
            if (!string.IsNullOrEmpty(im_status))
            {
                MailProperty.SetUserProperty(mailItem, MailPropertyType.VellevioStatus, im_status);
            }
            return true;
        }

        /// <summary>
        /// Rows are cleared first, then the column set for the checkbox's current state is applied,
        /// so the later Rows.Add calls pass two or three values to match it.
        /// </summary>
        private void SetupDataGridView()
        {
            dataGridView.Rows.Clear();
            if (this.checkBoxSimplified.Checked)
            {
                SetupDataGridViewSimplified();
            }
            else
            {
                SetupDataGridViewFull();
            }
            this.buttonRefresh.Text = Resources.StatusRefresh;
            this.checkBoxSimplified.Text = Resources.StatusSimplify;
        }

        /// <summary>
        /// The recipient column is sized to its content and the description column fills the
        /// remaining width. Sorting is turned off, so rows stay in the status array's order, which
        /// the grouping by adjacent recipient depends on.
        /// </summary>
        private void SetupDataGridViewSimplified()
        {
            dataGridView.ColumnCount = 2;
            dataGridView.ColumnHeadersDefaultCellStyle.Font = new Font(dataGridView.Font, FontStyle.Bold);
            dataGridView.RowHeadersVisible = false;

            dataGridView.Columns[0].Name = Resources.StatusRecipient;
            dataGridView.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            dataGridView.Columns[1].Name = Resources.StatusDescription;
            dataGridView.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            foreach (DataGridViewColumn col in dataGridView.Columns)
            {
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        /// <summary>
        /// The time and recipient columns are sized to their content and the event text fills the
        /// remaining width; sorting is turned off here as well.
        /// </summary>
        private void SetupDataGridViewFull()
        {
            dataGridView.ColumnCount = 3;
            dataGridView.ColumnHeadersDefaultCellStyle.Font = new Font(dataGridView.Font, FontStyle.Bold);
            dataGridView.RowHeadersVisible = false;

            dataGridView.Columns[0].Name = Resources.StatusTime;
            dataGridView.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            dataGridView.Columns[1].Name = Resources.StatusRecipient;
            dataGridView.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            dataGridView.Columns[2].Name = Resources.StatusEvent;
            dataGridView.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            foreach (DataGridViewColumn col in dataGridView.Columns)
            {
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        /// <summary>
        /// Redraws from the cached statuses in the newly chosen layout; the returned task is not
        /// awaited.
        /// </summary>
        private void CheckBoxSimplified_CheckedChanged(object sender, EventArgs e)
        {
            this.ShowInfoAsync();
        }

        /// <summary>
        /// Fetching first means ShowInfoAsync finds a filled cache and skips its own fetch. The
        /// exception is when this fetch fails and nothing was cached before, in which case
        /// ShowInfoAsync tries once more.
        /// </summary>
        private async void ButtonRefresh_Click(object sender, EventArgs e)
        {
            await FetchInfoAsync();
            ShowInfoAsync();
        }

        #region Form events

        /// <summary>
        /// Releases the Outlook COM reference held for the mail item, so the mail item must not be
        /// used after the form closes.
        /// </summary>
        private void StatusInfoForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (mailItem != null)
            {
                Marshal.ReleaseComObject(mailItem);
            }
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The checkbox starts checked, so the first ShowInfoAsync call uses the simplified layout;
        /// the grid is read-only and users cannot add or delete rows.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatusInfoForm));
            this.dataGridView = new System.Windows.Forms.DataGridView();
            this.checkBoxSimplified = new System.Windows.Forms.CheckBox();
            this.buttonRefresh = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView
            // 
            resources.ApplyResources(this.dataGridView, "dataGridView");
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.dataGridView.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.dataGridView.CausesValidation = false;
            this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.dataGridView.MultiSelect = false;
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.ReadOnly = true;
            // 
            // checkBoxSimplified
            // 
            resources.ApplyResources(this.checkBoxSimplified, "checkBoxSimplified");
            this.checkBoxSimplified.Checked = true;
            this.checkBoxSimplified.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSimplified.Name = "checkBoxSimplified";
            this.checkBoxSimplified.UseVisualStyleBackColor = true;
            this.checkBoxSimplified.CheckedChanged += new System.EventHandler(this.CheckBoxSimplified_CheckedChanged);
            // 
            // buttonRefresh
            // 
            resources.ApplyResources(this.buttonRefresh, "buttonRefresh");
            this.buttonRefresh.Name = "buttonRefresh";
            this.buttonRefresh.UseVisualStyleBackColor = true;
            this.buttonRefresh.Click += new System.EventHandler(this.ButtonRefresh_Click);
            // 
            // StatusInfoForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonRefresh);
            this.Controls.Add(this.checkBoxSimplified);
            this.Controls.Add(this.dataGridView);
            this.Name = "StatusInfoForm";
            this.ShowIcon = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.StatusInfoForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
