/*
 * Shows the encryption state of the mail being viewed, in an Outlook form hosted by Add-in
 * Express. Each show event and each selection change calls UpdatePane. UpdatePane finds the
 * current MailItem from the inspector or from the explorer's preview, then reads the add-in's mail
 * properties. From these it builds a label text and picks a background color from the stored
 * status. The refresh button runs the same path with refresh set, which first opens StatusInfoForm
 * to fetch a newer status. SetText is the one place that changes the label and color.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.OL;

namespace DorreBex
{
    public class StatusForm : ADXOlForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private System.Windows.Forms.Label encryptMailStatusLabel;
        private System.Windows.Forms.Button refreshButton;

        /// <summary>
        /// Background colors: pale green for a known good status, light yellow when the status or
        /// uid is missing or unknown, and pale pink for "NOT-FOUND".
        /// </summary>
        private readonly System.Drawing.Color colorOk = System.Drawing.Color.FromArgb(192, 255, 192);
        private readonly System.Drawing.Color colorAlert = System.Drawing.Color.LightYellow;
        private readonly System.Drawing.Color colorBad = System.Drawing.Color.FromArgb(255, 192, 192);

        /// <summary>
        /// The button text is set after InitializeComponent, so it replaces whatever text the
        /// designer resources applied.
        /// </summary>
        public StatusForm()
        {
            // THIS CALL IS REQUIRED BY THE WINDOWS.FORMS DESIGNER
            InitializeComponent();
            // ADD ANY CONSTRUCTOR CODE AFTER THE INITIALIZECOMPONENT() CALL
            refreshButton.Text = Properties.Resources.StatusFetch;
        }

        /// <summary>
        /// Callable from any thread. From another thread, BackColor and the label text are
        /// marshalled through BeginInvoke.
        /// </summary>
        public void SetText(System.Drawing.Color color, string text)
        {
            // BeginInvoke does not wait, so when called from another thread the label may change
            // after SetText has returned.
            if (encryptMailStatusLabel.InvokeRequired)
            {
                encryptMailStatusLabel.BeginInvoke(new MethodInvoker(() =>
                {
                    this.BackColor = color;
                    encryptMailStatusLabel.Text = text;
                }));
            }
            else
            {
                this.BackColor = color;
                encryptMailStatusLabel.Text = text;
            }
        }

        /// <summary>
        /// Declared async void so the event handlers can call it without awaiting. Every exception
        /// is therefore caught and logged at the end, since no task is handed back to a caller.
        /// </summary>
        private async void UpdatePane(bool refresh = false)
        {
            try
            {
                // Unless CurrentlyInSent is true, the pane hides itself and skips all mail
                // lookups.
                if (!((AddinModule)AddinModule).CurrentlyInSent)
                {
                    Visible = false;
                    Invalidate();
                    return;
                }

                Microsoft.Office.Interop.Outlook.MailItem activeMailItem = null;

                // ---
                // --- Try get the real MailItem from the inspector etc. ADXFormControl only returns the Attachment which means the display
                // --- ins't refreshed when changing mails.
                // ---
                VellevioUser user = ((AddinModule)AddinModule).User;
                // Without a user no mail is looked up, so activeMailItem stays null and the pane
                // is hidden further down.
                if (user != null)
                {
                    try
                    {
                        // An inspector window takes precedence. The explorer's selection is used
                        // only when the form is not hosted in an inspector.
                        Microsoft.Office.Interop.Outlook.Inspector i = InspectorObj as Microsoft.Office.Interop.Outlook.Inspector;
                        if (i != null)
                        {                        
                            if (i.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem)
                            {
                                activeMailItem = i.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
                            }
                        }
                        else
                        {
                            Microsoft.Office.Interop.Outlook.Explorer e = ExplorerObj as Microsoft.Office.Interop.Outlook.Explorer;
                            if (e != null)
                            {
                                try
                                {
                                    // With the reading pane off, nothing is looked up and the pane
                                    // ends up hidden.
                                    if (e.IsPaneVisible(Microsoft.Office.Interop.Outlook.OlPane.olPreview))
                                    {
                                        Microsoft.Office.Interop.Outlook.Selection sel = e.Selection;
                                        Microsoft.Office.Interop.Outlook.MAPIFolder folder = e.CurrentFolder;
                                        // Outlook collections are 1-based, so index 1 is the first
                                        // selected item. If the selection holds no mail, the
                                        // folder's first item is used instead.
                                        if (sel.Count > 0 && sel[1] is Microsoft.Office.Interop.Outlook.MailItem)
                                        {
                                            activeMailItem = sel[1] as Microsoft.Office.Interop.Outlook.MailItem;
                                        }
                                        else if (folder.Items.Count > 0 && folder.Items[1] is Microsoft.Office.Interop.Outlook.MailItem)
                                        {
                                            activeMailItem = folder.Items[1] as Microsoft.Office.Interop.Outlook.MailItem;
                                        }
                                        // Only the selection and folder COM objects are released
                                        // here; the chosen MailItem is released after the pane has
                                        // been filled.
                                        if (folder != null)
                                            Marshal.ReleaseComObject(folder);
                                        if (sel != null)
                                            Marshal.ReleaseComObject(sel);
                                    }
                                }
                                catch (Exception error)
                                {
                                    MLog.Log("StatusForm: SetStatus, Could not update selected mail in Explorer (2). Exception = " + error.Message);
                                }
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        MLog.Log("StatusForm: SetStatus, Error updating Inspector.Exception = " + error.Message);
                    }
                }

                // ---
                // --- Update pane content id
                // ---
                if (activeMailItem != null)
                {
                    // The pane is visible only when encryption is enabled on this mail, but its
                    // text and color are still updated otherwise.
                    Visible = MailProperty.VellevioEncryptionEnabled(activeMailItem);

                    string title = MailProperty.GetVellevioTitle(activeMailItem);
                    string queues = MailProperty.GetVellevioQueues(activeMailItem);
                    var s = global::DorreBex.Properties.Resources.SentEncrypted;
                    // Example: title "Vellevio" and queues "cert,notification" give
                    // "<SentEncrypted> (Vellevio = cert,notification)". Queues without a title add
                    // nothing.
                    if (title != null && queues != null)
                    {
                        s = string.Format("{0} ({1} = {2})", s, title, queues);
                    }
                    else if (title != null)
                    {
                        s = string.Format("{0} ({1})", s, title);
                    }

                    string uid = MailProperty.GetVellevioUID(activeMailItem);
                    string status = MailProperty.GetVellevioStatus(activeMailItem);

                    // Without a uid there is nothing to ask the server about, so the refresh
                    // button is hidden and the pane shows the alert color.
                    if (uid != null)
                    {
                        refreshButton.Visible = true;

                        if (refresh == true)
                        {
                            // The dialog is filled before it is shown, and shown only when a status
                            // was found. The status is read back from the mail afterwards because
                            // the dialog may have stored a newer value on it ("NOT-FOUND" when not).
                            StatusInfoForm f = new StatusInfoForm(user, activeMailItem, uid);
                            if (await f.ShowInfoAsync())
                                f.ShowDialog();

                            status = MailProperty.GetVellevioStatus(activeMailItem);
                            // The dialog is disposed right after the status is read back, whether
                            // or not it was shown.
                            f.Dispose();
                            f = null;
                        }

                        if (status != null)
                        {
                            // Statuses "1" and "2" through "7" all get the ok color, "NOT-FOUND"
                            // gets the bad color, and any other value gets the alert color. The
                            // text s is the same in every case.
                            switch (status)
                            {
                                case "1":
                                    SetText(colorOk, s);
                                    break;
                                case "2":
                                case "3":
                                case "4":
                                case "5":
                                case "6":
                                case "7":
                                    SetText(colorOk, s);
                                    break;
                                case "NOT-FOUND":
                                    SetText(colorBad, s);
                                    break;
                                default:
                                    SetText(colorAlert, s);
                                    break;
                            }
                        }
                        else
                        {
                            SetText(colorAlert, s);
                        }
                    }
                    else
                    {
                        refreshButton.Visible = false;
                        SetText(colorAlert, s);
                    }

                    // This releases the runtime wrapper of the mail, so activeMailItem must not be
                    // used after this line.
                    if (activeMailItem != null)
                        Marshal.ReleaseComObject(activeMailItem);
                    s = null;
                }
                else
                {
                    Visible = false;
                }

                // Repaints whether the pane was filled or hidden.
                Invalidate();
                activeMailItem = null;
            }
            catch (Exception error)
            {
                MLog.Log(error.ToString());
            }
        }


        /// <summary>
        /// The three form events update the pane from the stored mail properties only. The refresh
        /// button alone passes true and contacts the server through StatusInfoForm.
        /// </summary>
        private void StatusForm_ADXSelectionChange()
        {
            UpdatePane(false);
        }

        private void StatusForm_ADXAfterFormShow()
        {
            UpdatePane(false);
        }

        private void StatusForm_ADXBeforeFormShow()
        {
            UpdatePane(false);
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            UpdatePane(true);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatusForm));
            this.encryptMailStatusLabel = new System.Windows.Forms.Label();
            this.refreshButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // encryptMailStatusLabel
            // 
            resources.ApplyResources(this.encryptMailStatusLabel, "encryptMailStatusLabel");
            this.encryptMailStatusLabel.Name = "encryptMailStatusLabel";
            // 
            // refreshButton
            // 
            resources.ApplyResources(this.refreshButton, "refreshButton");
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.UseVisualStyleBackColor = true;
            this.refreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // StatusForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.Controls.Add(this.refreshButton);
            this.Controls.Add(this.encryptMailStatusLabel);
            this.DoubleBuffered = true;
            this.Name = "StatusForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.ADXBeforeFormShow += new ADXOlForm.BeforeFormShow_EventHandler(this.StatusForm_ADXBeforeFormShow);
            this.ADXAfterFormShow += new ADXOlForm.AfterFormShow_EventHandler(this.StatusForm_ADXAfterFormShow);
            this.ADXSelectionChange += new ADXOlForm.SelectionChange_EventHandler(this.StatusForm_ADXSelectionChange);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
