using System.ComponentModel;

namespace DorreBex {
	public enum MailPropertyType {
		/// <summary>
		/// EncryptedMailOld carries the text "EncryptedMail"; the EncryptedMail member itself
		/// carries "VellevioMail", so names and texts differ.
		/// </summary>
		[Description("EncryptedMail")]
		EncryptedMailOld,
		[Description("VellevioMail")]
		EncryptedMail,
		[Description("Sent")]
		Sent,
		[Description("Queued")]
		Queued,
		[Description("Uploaded")]
		Uploaded,
		[Description("VellevioQueues")]
		VellevioQueues,
		[Description("VellevioChecked")]
		VellevioChecked,
		[Description("VellevioIgnoreDelivery")]
		VellevioIgnoreDelivery,
		[Description("VellevioTitle")]
		VellevioTitle,
		[Description("VellevioNoEncryption")]
		VellevioNoEncryption,
		[Description("VellevioUID")]
		VellevioUID,
		[Description("VellevioStatus")]
		VellevioStatus
	};
}
