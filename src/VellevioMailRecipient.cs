/*
 * Holds one recipient's SMTP address, display name and recipient type for the rest of the add-in.
 */
namespace DorreBex
{
    public class VellevioMailRecipient
    {
        private string email;
        private string displayName;
        private int type;
        /// <summary>
        /// Stored as given but lowercased and trimmed on every read, so inputs differing only in
        /// case or padding read back equal; null stays null.
        /// </summary>
        public string Email
        {
            get
            {
                return email?.ToLower().Trim();
            }
            set { email = value; }
        }
        public string DisplayName { get { return displayName; } set { displayName = value; } }
        /// <summary>
        /// Stays 0 unless the three-argument constructor or the setter assigns it.
        /// </summary>
        public int Type { get { return type; } set { type = value; } }

        public VellevioMailRecipient()
        {

        }
        public VellevioMailRecipient(string email, string displayName)
        {
            Email = email;
            DisplayName = displayName;
        }
        public VellevioMailRecipient(string email, string displayName, int type)
        {
            Email = email;
            DisplayName = displayName;
            Type = type;
        }
    }
}
