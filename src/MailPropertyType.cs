namespace DorreBex
{
    public enum MailPropertyType
    {
        [Description("VellevioMail")] EncryptedMail,
        [Description("VellevioQueued")] Queued,
        [Description("VellevioMailSent")] Sent,
        [Description("VellevioMailOnly")] NewVellevioMail,
        [Description("VellevioMailUploaded")] Uploaded,
        [Description("VellevioMailQueues")] VellevioQueues,// Save queue ids if send
        [Description("VellevioStatus")] VellevioStatus,
        [Description("VellevioUID")] VellevioUID,
        [Description("VellevioChecked")] VellevioChecked,
        [Description("VellevioIgnoreDelivery")] VellevioIgnoreDelivery,
        [Description("VellevioTitle")] VellevioTitle,
        [Description("VellevioNoEncryption")] VellevioNoEncryption,// Save option: Force mail not encrypted

        /// <summary>
        /// The names that older versions gave EncryptedMail and Queued.
        /// </summary>
        [Description("EncryptedMail")] EncryptedMailOld,//alte Property
        [Description("Queued")] QueuedOld,//alte Property
    }
}
