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
        /// These share their names with EncryptedMail and Queued, so both members read and write
        /// the same user property.
        /// </summary>
        [Description("VellevioMail")] EncryptedMailOld,//alte Property
        [Description("VellevioQueued")] QueuedOld,//alte Property
    }
}
