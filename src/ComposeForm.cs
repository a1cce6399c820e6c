using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExpress.OL;
using DorreBex.Properties;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;

namespace DorreBex
{
    /// <summary>
    /// Pane above a mail being written, and below the reading pane for an inline reply, where the user
    /// switches protection on or off and picks the delivery option. Everything chosen is stored on the
    /// mail as user properties, which ItemSend reads.
    /// </summary>
    public class ComposeForm : ADXOlForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private System.Windows.Forms.Button buttonEncrypt;
        private System.Windows.Forms.ComboBox comboBoxDelivery;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.CheckBox checkBoxIgnoreDelivery;

        // True while the controls are filled from the mail, so that filling them stores nothing.
        private bool filling;

        public ComposeForm()
        {
            // THIS CALL IS REQUIRED BY THE WINDOWS.FORMS DESIGNER
            InitializeComponent();
            // ADD ANY CONSTRUCTOR CODE AFTER THE INITIALIZECOMPONENT() CALL
            checkBoxIgnoreDelivery.Text = Resources.IgnoreDelivery;
        }

        private VellevioUser User
        {
            get { return ((AddinModule)AddinModule).User; }
        }

        /// <summary>
        /// Asks the service which delivery options reach all recipients and marks the mail checked when
        /// its chosen option is one of them. ApiDeliveryOptions runs synchronously, so the returned task
        /// is already complete when ItemSend waits on it.
        /// </summary>
        public async Task FindRecipientInfo(MailItem mail)
        {
            try
            {
                VellevioUser user = User;
                string[] recipients = mail.GetRecipientsAsList(user.LookupIncludeExchangeUsers, user.LookupCacheMinutes).Select(r => r.Email).ToArray();
                ResponseDelivery response = await user.ApiDeliveryOptions(recipients);
                JArray delivery = response.Delivery as JArray;
                string title = MailProperty.GetVellevioTitle(mail);
                if (response.Success && delivery != null && title != null && delivery.Any(d => d["title"]?.ToString() == title))
                {
                    MailProperty.SetUserProperty(mail, MailPropertyType.VellevioChecked, true);
                }
                else
                {
                    MLog.Log("ComposeForm: " + title + " does not reach " + string.Join(",", recipients));
                }
            }
            catch (System.Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        public void ShowCant()
        {
            labelInfo.Text = Resources.CantLabel;
            labelInfo.Visible = true;
            checkBoxIgnoreDelivery.Visible = true;
        }

        public void ShowEncryptedInfo(MailItem mail, bool readOnly)
        {
            try
            {
                // A new mail starts protected while the user sends all mails protected, unless the
                // user already switched protection off for it.
                if (!readOnly && !MailProperty.HasVellevioProperty(mail) && !MailProperty.NoVellevioEncryption(mail) && User.SendAllMailsSecure)
                {
                    SetEncryption(mail, true);
                }

                Fill(mail, readOnly);

                if (MailProperty.IsEncryptedWithACertificate(mail))
                {
                    labelInfo.Text = Resources.EncryptedWithCertificate;
                    labelInfo.Visible = true;
                }
                Visible = true;
            }
            catch (System.Exception ex)
            {
                MLog.Log(ex.ToString());
            }
        }

        public void HideEncryptedInfo()
        {
            Visible = false;
        }

        public void ActivateInspector(MailItem mail)
        {
            ShowEncryptedInfo(mail, mail.Sent);
        }

        public void NewMailSelected(MailItem mail)
        {
            if (MailProperty.HasVellevioProperty(mail))
                ShowEncryptedInfo(mail, true);
            else
                HideEncryptedInfo();
        }

        public void ActivateExplorer()
        {
            MailItem mail = CurrentMail();
            if (mail != null)
            {
                ShowEncryptedInfo(mail, false);
                Marshal.ReleaseComObject(mail);
            }
            else
            {
                HideEncryptedInfo();
            }
        }

        /// <summary>
        /// The form is kept for the next mail, so nothing of this one may stay in it.
        /// </summary>
        public void DeInit()
        {
            HideEncryptedInfo();
            filling = true;
            labelInfo.Text = String.Empty;
            labelInfo.Visible = false;
            checkBoxIgnoreDelivery.Checked = false;
            checkBoxIgnoreDelivery.Visible = false;
            filling = false;
        }

        /// <summary>
        /// The mail being written in this form's window. Outlook's references are released by the
        /// add-in, so none is kept between calls; the caller releases this one.
        /// </summary>
        private MailItem CurrentMail()
        {
            Inspector inspector = InspectorObj as Inspector;
            if (inspector != null)
                return inspector.CurrentItem as MailItem;
            Explorer explorer = ExplorerObj as Explorer;
            return explorer?.ActiveInlineResponse as MailItem;
        }

        private void SetEncryption(MailItem mail, bool encrypted)
        {
            MailProperty.SetUserProperty(mail, MailPropertyType.EncryptedMail, encrypted);
            MailProperty.SetUserProperty(mail, MailPropertyType.VellevioNoEncryption, !encrypted);
            if (encrypted && !MailProperty.HasVellevioTitle(mail) && User.deliveryLabels.Length > 1)
            {
                SetDelivery(mail, 1);
            }
        }

        /// <summary>
        /// Index i of deliveryLabels and deliveryPrio; index 0 is the empty entry.
        /// </summary>
        private void SetDelivery(MailItem mail, int i)
        {
            MailProperty.SetUserProperty(mail, MailPropertyType.VellevioTitle, User.deliveryLabels[i]);
            MailProperty.SetUserProperty(mail, MailPropertyType.VellevioQueues, User.deliveryPrio[i]);
        }

        private void Fill(MailItem mail, bool readOnly)
        {
            filling = true;
            bool encrypted = MailProperty.VellevioEncryptionEnabled(mail);
            buttonEncrypt.Text = encrypted ? Resources.ButtonSendUnencryptedText : Resources.ButtonSendEncryptedText;
            buttonEncrypt.Enabled = !readOnly;

            // The options are read afresh, since the service may have changed them.
            string[] labels = User.deliveryLabels;
            comboBoxDelivery.Items.Clear();
            comboBoxDelivery.Items.AddRange(labels.Skip(1).ToArray());
            int chosen = Array.IndexOf(labels, MailProperty.GetVellevioTitle(mail), 1);
            comboBoxDelivery.SelectedIndex = chosen > 0 ? chosen - 1 : -1;
            comboBoxDelivery.Enabled = !readOnly && encrypted;

            checkBoxIgnoreDelivery.Checked = MailProperty.IgnoreDelivery(mail);
            checkBoxIgnoreDelivery.Enabled = !readOnly;
            filling = false;
        }

        private void ButtonEncrypt_Click(object sender, EventArgs e)
        {
            MailItem mail = CurrentMail();
            if (mail == null)
                return;
            try
            {
                SetEncryption(mail, !MailProperty.VellevioEncryptionEnabled(mail));
                Fill(mail, false);
            }
            catch (System.Exception ex)
            {
                MLog.Log(ex.ToString());
            }
            finally
            {
                Marshal.ReleaseComObject(mail);
            }
        }

        private void ComboBoxDelivery_SelectedIndexChanged(object sender, EventArgs e)
        {
            MailItem mail = filling || comboBoxDelivery.SelectedIndex < 0 ? null : CurrentMail();
            if (mail == null)
                return;
            SetDelivery(mail, comboBoxDelivery.SelectedIndex + 1);
            Marshal.ReleaseComObject(mail);
        }

        private void CheckBoxIgnoreDelivery_CheckedChanged(object sender, EventArgs e)
        {
            MailItem mail = filling ? null : CurrentMail();
            if (mail == null)
                return;
            MailProperty.SetUserProperty(mail, MailPropertyType.VellevioIgnoreDelivery, checkBoxIgnoreDelivery.Checked);
            Marshal.ReleaseComObject(mail);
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ComposeForm));
            this.buttonEncrypt = new System.Windows.Forms.Button();
            this.comboBoxDelivery = new System.Windows.Forms.ComboBox();
            this.labelInfo = new System.Windows.Forms.Label();
            this.checkBoxIgnoreDelivery = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // buttonEncrypt
            // 
            resources.ApplyResources(this.buttonEncrypt, "buttonEncrypt");
            this.buttonEncrypt.Name = "buttonEncrypt";
            this.buttonEncrypt.UseVisualStyleBackColor = true;
            this.buttonEncrypt.Click += new System.EventHandler(this.ButtonEncrypt_Click);
            // 
            // comboBoxDelivery
            // 
            resources.ApplyResources(this.comboBoxDelivery, "comboBoxDelivery");
            this.comboBoxDelivery.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDelivery.Name = "comboBoxDelivery";
            this.comboBoxDelivery.SelectedIndexChanged += new System.EventHandler(this.ComboBoxDelivery_SelectedIndexChanged);
            // 
            // labelInfo
            // 
            resources.ApplyResources(this.labelInfo, "labelInfo");
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Visible = false;
            // 
            // checkBoxIgnoreDelivery
            // 
            resources.ApplyResources(this.checkBoxIgnoreDelivery, "checkBoxIgnoreDelivery");
            this.checkBoxIgnoreDelivery.Name = "checkBoxIgnoreDelivery";
            this.checkBoxIgnoreDelivery.UseVisualStyleBackColor = true;
            this.checkBoxIgnoreDelivery.Visible = false;
            this.checkBoxIgnoreDelivery.CheckedChanged += new System.EventHandler(this.CheckBoxIgnoreDelivery_CheckedChanged);
            // 
            // ComposeForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.checkBoxIgnoreDelivery);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.comboBoxDelivery);
            this.Controls.Add(this.buttonEncrypt);
            this.Name = "ComposeForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
