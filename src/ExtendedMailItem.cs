/*
 * Turns the recipients of an Outlook mail into a flat list of SMTP addresses with display names.
 * GetRecipientsAsList walks each recipient and expands distribution lists into their members. It
 * hands each single entry to one of the two GetSMTPForSingleEntry overloads, which pick a lookup
 * by address entry type and fall back through the private GetSMTP helpers. Results are shared
 * across calls through MCache, keyed by the entry's Address. Entries that yield no address are
 * reported in a message box and left out.
 */
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DorreBex
{
    public static class ExtendedMailItem
    {
        /// <summary>
        /// MAPI PR_SMTP_ADDRESS property tag, read through PropertyAccessor and cast to string by
        /// both GetSMTP overloads that take an entry or recipient.
        /// </summary>
        private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        
        #region recipients
        /// <summary>
        /// Flattens a nested distribution list into the shared listRecipients, recursing through
        /// member lists of the Exchange type to any depth. Other members go through the
        /// AddressEntry overload. Members are appended in list order and duplicates are not
        /// removed.
        /// </summary>
        private static void HandleDistributionListMembers(AddressEntry list, List<VellevioMailRecipient> listRecipients, bool lookupIncludeExchangeUsers, int cacheMinutes)
        {
            foreach (AddressEntry adrEntry in list.Members)
            {
                // Only Exchange lists recurse here; a nested Outlook distribution list reaches the
                // default case of GetSMTPForSingleEntry, returns null and is reported below.
                if (adrEntry.AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                {
                    HandleDistributionListMembers(adrEntry, listRecipients, lookupIncludeExchangeUsers, cacheMinutes);
                }
                else
                {
                    var recipient = GetSMTPForSingleEntry(adrEntry, lookupIncludeExchangeUsers, cacheMinutes);
                    if (recipient != null)
                    {
                        listRecipients.Add(recipient);
                    }
                    else
                    {
                        // A member without an address is reported and skipped instead of ending
                        // the walk. The tag [1.1] tells this nested path apart from [1] and [2] in
                        // GetRecipientsAsList, and a failing message box is only logged.
                        try
                        {
                            System.Windows.Forms.MessageBox.Show(Properties.Resources.ErrorRecipientTypeUnknown + " [1.1]: " + adrEntry.Address + ", Type: " + adrEntry.AddressEntryUserType.ToString(), Properties.Resources.Title);
                        }
                        catch (System.Exception ex)
                        {
                            MLog.Log(ex.Message);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the recipient list for a mail, passing lookupIncludeExchangeUsers and
        /// cacheMinutes straight through to the lookups. The list is never null: any exception ends
        /// the walk but still returns what was collected, so callers may get a partial or empty
        /// list.
        /// </summary>
        public static List<VellevioMailRecipient> GetRecipientsAsList(this MailItem mailItem, bool lookupIncludeExchangeUsers, int cacheMinutes)
        {
            List<VellevioMailRecipient> listRecipients = new List<VellevioMailRecipient>();
            try
            {

                foreach (Recipient recipient in mailItem.Recipients)
                {
                    // Both list types are expanded at the top level, but members that are lists
                    // are recursed into only when they are Exchange lists.
                    if (recipient.AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry || recipient.AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olOutlookDistributionListAddressEntry)
                    {
                        //adressentry is a DistributionList
                        foreach (AddressEntry adrEntry in recipient.AddressEntry.Members)
                        {
                            if (adrEntry.AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                            {
                                //Sub-Distribution list
                                HandleDistributionListMembers(adrEntry, listRecipients, lookupIncludeExchangeUsers, cacheMinutes);
                            }
                            else
                            {
                                // List members use the AddressEntry overload, so their
                                // VellevioMailRecipient keeps the default Type of 0 rather than
                                // the list recipient's To/CC/BCC type.
                                var recip = GetSMTPForSingleEntry(adrEntry, lookupIncludeExchangeUsers, cacheMinutes);
                                if (recip != null)
                                {
                                    listRecipients.Add(recip);
                                }
                                else
                                {
                                    try
                                    {
                                        System.Windows.Forms.MessageBox.Show(Properties.Resources.ErrorRecipientTypeUnknown + " [1]: " + adrEntry.Address + ", Type: " + adrEntry.AddressEntryUserType.ToString(), Properties.Resources.Title);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        MLog.Log(ex.Message);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var recip = GetSMTPForSingleEntry(recipient, lookupIncludeExchangeUsers, cacheMinutes);
                        if (recip != null)
                        {
                            listRecipients.Add(recip);
                        }
                        else
                        {
                            try
                            {
                                System.Windows.Forms.MessageBox.Show(Properties.Resources.ErrorRecipientTypeUnknown + " [2]: " + recipient.Address + ", Type: " + recipient.AddressEntry.AddressEntryUserType.ToString(), Properties.Resources.Title);
                            }
                            catch (System.Exception ex)
                            {
                                MLog.Log(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException ex)
            {
                //Object was invalidated, ignore silently
                MLog.Log("Object was Invalidated: " + ex.Message);
            }
            catch (System.ObjectDisposedException ex)
            {
                //Object was disposed, ignore silently
                MLog.Log("Object was disposed: " + ex.Message);
            }
            catch (System.Exception ex)
            {
                // Any other failure, such as a COM call throwing mid-walk, is only logged.
                MLog.Log(ex.Message);
            }

            return listRecipients;
        }

        /// <summary>
        /// CACHE!
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static VellevioMailRecipient GetSMTPForSingleEntry(AddressEntry entry, bool lookupIncludeExchangeUsers, int cacheMinutes)
        {
            // A cache hit with any non-empty value skips the switch. Because the key holds no
            // flag, a value cached while lookupIncludeExchangeUsers was false is returned until it
            // expires, whatever the flag is now.
            string smtp = MCache.Get(entry.Address);
            if (string.IsNullOrEmpty(smtp))
            {
                switch (entry.AddressEntryUserType)
                {
                    // With lookups off, internal users get the literal "exchange" in place of an
                    // address, so they count as recipients without a directory query.
                    case OlAddressEntryUserType.olExchangeUserAddressEntry:
                        {
                            if (!lookupIncludeExchangeUsers)
                            {
                                smtp = "exchange";
                            }
                            else
                            {
                                smtp = GetSMTP(entry.GetExchangeUser());
                            }
                        }
                        break;
                    // Agents and contacts rely on the SMTP property alone; if it cannot be read,
                    // smtp stays null and the method ends with null.
                    case OlAddressEntryUserType.olExchangeAgentAddressEntry:
                    case OlAddressEntryUserType.olOutlookContactAddressEntry:
                        {
                            smtp = GetSMTP(entry);
                        }
                        break;
                    // Remote users try the property first, then the Exchange user object;
                    // GetSMTP(ExchangeUser) accepts a null user.
                    case OlAddressEntryUserType.olExchangeRemoteUserAddressEntry:
                        {
                            smtp = GetSMTP(entry);
                            if (smtp == null)
                            {
                                smtp = GetSMTP(entry.GetExchangeUser());
                            }
                        }
                        break;
                    case OlAddressEntryUserType.olLdapAddressEntry:
                    case OlAddressEntryUserType.olSmtpAddressEntry:
                        {
                            smtp = entry.Address;
                        }
                        break;
                    // Public folders and the organization entry pass as "exchange" only when
                    // lookups are off; with lookups on they are rejected before anything is
                    // cached.
                    case OlAddressEntryUserType.olExchangePublicFolderAddressEntry:
                    case OlAddressEntryUserType.olExchangeOrganizationAddressEntry:
                        {
                            if (!lookupIncludeExchangeUsers)
                            {
                                smtp = "exchange";
                            }
                            else
                            {
                                return null;
                            }
                        }
                        break;
                    default:
                        {
                            return null;
                        }
                }

                // MCache.Add refuses a null value, so a failed lookup is not remembered and is
                // retried next time; an existing key is not overwritten.
                MCache.Add(entry.Address, smtp, cacheMinutes);
                MLog.Log("not cached: " + entry.Name + " = " + smtp + " [" + entry.AddressEntryUserType.ToString() + "]");
            }
            else
            {
                MLog.Log("cached: " + entry.Name + " = " + smtp + " [" + entry.AddressEntryUserType.ToString() + "]");
            }

            if (!string.IsNullOrEmpty(smtp))
            {
                return new VellevioMailRecipient(smtp, entry.Name);
            }

            return null;
        }

        /// <summary>
        /// Any COM error, such as an absent property, becomes null so the caller can try its
        /// fallback.
        /// </summary>
        private static string GetSMTP(AddressEntry entry)
        {
            try
            {
                return (string)entry.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// CACHE!
        /// </summary>
        /// <param name="recipient"></param>
        /// <returns></returns>
        public static VellevioMailRecipient GetSMTPForSingleEntry(Recipient recipient, bool lookupIncludeExchangeUsers, int cacheMinutes)
        {
            // Unlike the AddressEntry overload, the whole lookup is wrapped, so any exception
            // yields null and GetRecipientsAsList reports the recipient.
            try
            {
                // Both overloads share one cache, so a value stored under an address by one
                // overload is served to the other.
                string smtp = MCache.Get(recipient.Address);
                if (string.IsNullOrEmpty(smtp))
                {
                    switch (recipient.AddressEntry.AddressEntryUserType)
                    {
                        case OlAddressEntryUserType.olExchangeUserAddressEntry:
                            {
                                //Exchange-Sender (internal): pull from exchange directly!
                                if (!lookupIncludeExchangeUsers)
                                {
                                    smtp = "exchange";
                                }
                                else
                                {
                                    smtp = GetSMTP(recipient.AddressEntry.GetExchangeUser());
                                }
                            }
                            break;
                        // Here agents, remote users and contacts all try the recipient's own
                        // property and then the Exchange user.
                        case OlAddressEntryUserType.olExchangeAgentAddressEntry:
                        case OlAddressEntryUserType.olExchangeRemoteUserAddressEntry:
                        case OlAddressEntryUserType.olOutlookContactAddressEntry:
                            {
                                smtp = GetSMTP(recipient);
                                //Not found:
                                if (smtp == null)
                                {
                                    //got through exchange server
                                    smtp = GetSMTP(recipient.AddressEntry.GetExchangeUser());
                                }
                            }
                            break;
                        case OlAddressEntryUserType.olLdapAddressEntry:
                        case OlAddressEntryUserType.olSmtpAddressEntry:
                            {
                                smtp = recipient.Address;
                            }
                            break;
                        case OlAddressEntryUserType.olExchangePublicFolderAddressEntry:
                        case OlAddressEntryUserType.olExchangeOrganizationAddressEntry:
                            {
                                if (!lookupIncludeExchangeUsers)
                                {
                                    smtp = "exchange";
                                }
                                else
                                {
                                    return null; //PublicFolder Not allowed!
                                }
                            }
                            break;
                        default:
                            {
                                return null;
                            }
                    }

                    MCache.Add(recipient.Address, smtp, cacheMinutes);

                    MLog.Log("not cached: " + recipient.Name + " = " + smtp + " [" + recipient.AddressEntry.AddressEntryUserType.ToString() + "]");
                }
                else
                {
                    MLog.Log("cached: " + recipient.Name + " = " + smtp + " [" + recipient.AddressEntry.AddressEntryUserType.ToString() + "]");
                }

                // recipient.Type is kept so callers can tell To, CC and BCC apart.
                return string.IsNullOrEmpty(smtp) ? null : new VellevioMailRecipient(smtp, recipient.Name, recipient.Type);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// If the property read throws, resolves the recipient when needed and returns its Address
        /// as it stands; null only when both attempts throw.
        /// </summary>
        private static string GetSMTP(Recipient recipient)
        {
            try
            {
                return (string)recipient.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS);
            }
            catch
            {
                try
                {
                    if (!recipient.Resolved)
                    {
                        recipient.Resolve();
                    }
                    return recipient.Address;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A null user yields null; PrimarySmtpAddress is preferred, Address is used only when it
        /// is null, and any COM error also yields null.
        /// </summary>
        private static string GetSMTP(ExchangeUser exchangeUser)
        {
            try
            {
                string receiverAddress = null;

                // try to read primary SMTP address property
                if (exchangeUser != null)
                {
                    receiverAddress = exchangeUser.PrimarySmtpAddress;

                    if (receiverAddress == null)
                        receiverAddress = exchangeUser.Address;
                }

                return receiverAddress;
            }
            catch
            {
                return null;
            }
        }

        #endregion

    }
}
