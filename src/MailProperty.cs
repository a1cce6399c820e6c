/*
 * Reads and writes the add-in's state on an Outlook MailItem as named user properties, and reads
 * MAPI flags telling whether the item is encrypted, signed or still unsent. Each public getter
 * maps a MailPropertyType to its Description text and uses one of three private helpers. Each
 * helper finds the property, converts its value and releases the COM objects it obtained. A
 * missing property reads as false, or null for text. COM failures are logged and treated as
 * absent.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace DorreBex
{
    public static class MailProperty
    {
        #region PR_SECURITY_FLAGS

        /// <summary>
        /// Read as an int bit field; the checks below use value 1 for encryption and 2 for a
        /// signature.
        /// </summary>
        private const string PR_SECURITY_FLAGS = "http://schemas.microsoft.com/mapi/proptag/0x6E010003";

        #endregion

        /// <summary>
        /// EncryptedMailOld is the property that older versions set, so older mails still count.
        /// </summary>
        public static bool HasVellevioProperty(this MailItem mailItem)
        {
            // True if the current or the older name of the encryption flag holds true; a property
            // present but false does not count.
            return mailItem.GetUserProperty(MailPropertyType.EncryptedMail) || mailItem.GetUserProperty(MailPropertyType.EncryptedMailOld);
        }

        public static bool VellevioEncryptionEnabled(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.EncryptedMail) || mailItem.GetUserProperty(MailPropertyType.EncryptedMailOld);
        }

        public static bool IsQueued(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.Queued);
        }

        public static bool IsSent(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.Sent);
        }

        public static bool IsUploaded(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.Uploaded);
        }

        /// <summary>
        /// Tests only that the queue property exists, not its value; GetVellevioQueues gives its
        /// text, or null when absent.
        /// </summary>
        public static bool HasVellevioQueues(this MailItem mailItem)
        {
            return mailItem.HasUserProperty(MailPropertyType.VellevioQueues);
        }

        public static string GetVellevioQueues(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioQueues);
        }

        public static string GetVellevioUID(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioUID);
        }

        public static bool HasVellevioTitle(this MailItem mailItem)
        {
            return mailItem.HasUserProperty(MailPropertyType.VellevioTitle);
        }

        public static string GetVellevioTitle(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioTitle);
        }

        public static string GetVellevioStatus(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioStatus);
        }

        public static bool NoVellevioEncryption(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.VellevioNoEncryption);
        }

        public static bool IsChecked(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.VellevioChecked);
        }

        public static bool IgnoreDelivery(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.VellevioIgnoreDelivery);
        }


        /// <summary>
        /// Encrypted with any certificate.
        /// Only works if the mail is already send
        /// </summary>
        /// <param name="mailItem"></param>
        /// <returns></returns>
        public static bool IsEncryptedWithACertificate(this MailItem mailItem)
        {
            // Any failure, including a missing flags value, reads as not encrypted. Example: flags
            // 3 gives 3 & 1 = 1, so encrypted; flags 2 gives 2 & 1 = 0, so not.
            try
            {
                const int encrypted = 1;

                PropertyAccessor propertyAccessor = null;

                try
                {
                    propertyAccessor = mailItem.PropertyAccessor;
                }
                catch(System.Exception ex)
                {
                    MLog.Log(ex.Message);
                    // Nothing could be verified, so the mail does not count as encrypted.
                    return false;
                }

                // A value that cannot be cast to int throws and ends in the outer catch as false.
                var flags = (int)propertyAccessor.GetProperty(PR_SECURITY_FLAGS);

                return (flags & encrypted) == encrypted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Signed with any certificate.
        /// Only works if the mail is already send
        /// </summary>
        /// <param name="mailItem"></param>
        /// <returns></returns>
        public static bool IsSignedWithACertificate(this MailItem mailItem)
        {
            // Same scheme with bit value 2, except the outer failure is logged before returning
            // false. Example: flags 3 gives 3 & 2 = 2, so signed.
            try
            {
                const int signed = 2;

                PropertyAccessor propertyAccessor = null;

                try
                {
                    propertyAccessor = mailItem.PropertyAccessor;
                }
                catch (System.Exception ex)
                {
                    MLog.Log(ex.Message);
                    // As in the encryption check, an unavailable accessor counts as not signed.
                    return false;
                }

                var flags = (int)propertyAccessor.GetProperty(PR_SECURITY_FLAGS);

                return (flags & signed) == signed;
            }
            catch (System.Exception ex)
            {
                MLog.Log(ex.Message);
            }

            return false;
        }


        /// <summary>
        /// MapiInfo(PR_MESSAGE_FLAGS)
        /// Email: NO VALUE
        /// MailItem in Outlook: 16
        /// MailItem in Explorer: NO VALUE
        /// MeetingRequest in Outlooki Edit-Mode: 12
        /// MeetingRequest in Outlooki Read-Mode: 2
        /// MeetingResponse in Outlook: 2
        /// MeetingResponse in Explorer: NO VALUE
        /// MeetingCancellation: NO VALUE
        /// SharingRequestItem: 16
        /// SharingResponse: 16
        /// </summary>
        /// <param name="mailItem"></param>
        /// <returns></returns>
        public static bool IsComposeMode(this MailItem mailItem)
        {
            // Reads PR_MESSAGE_FLAGS and tests the unsent bit. With the summary's values, 12 & 8 =
            // 8 puts an edited meeting request in compose mode, while 16 & 8 = 0 and 2 & 8 = 0 do
            // not. A read that throws gives false.
            try
            {
                const int MSGFLAG_UNSENT = 8;

                var messageFlags = (int)mailItem.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E070003");

                return (messageFlags & MSGFLAG_UNSENT) == MSGFLAG_UNSENT;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Adds a yes/no user property named by the type's Description text and sets it to b; for
        /// example, Queued gives "VellevioQueued". The false argument keeps it out of the folder
        /// fields. Errors are only logged, so a failed write leaves the property missing and later
        /// reads give false.
        /// </summary>
        public static void SetUserProperty(this MailItem mail, MailPropertyType type, bool b)
        {
            //If this fails, the add-in stops working!

            UserProperties userProperties = null;
            UserProperty newUserProperty = null;
            try
            {
                userProperties = mail.UserProperties;
                newUserProperty = userProperties.Add(((Description)type).Text, OlUserPropertyType.olYesNo, false, 1);
                newUserProperty.Value = b;
            }
            catch(System.Exception ex)
            {
                MLog.Log(ex.Message);
            }
            finally
            {
                // Both COM references are released here, including when Add failed partway.
                try
                {
                    if (newUserProperty != null)
                    {
                        Marshal.ReleaseComObject(newUserProperty);
                    }
                    if (userProperties != null)
                    {
                        Marshal.ReleaseComObject(userProperties);
                    }
                }
                catch (System.Exception ex)
                {
                    MLog.Log(ex.Message);
                }
            }
        }

        /// <summary>
        /// Text counterpart of the yes/no setter: same naming, an olText property, and errors only
        /// logged.
        /// </summary>
        public static void SetUserProperty(this MailItem mail, MailPropertyType type, string text)
        {
            //If this fails, the add-in stops working!

            UserProperties userProperties = null;
            UserProperty newUserProperty = null;
            try
            {
                userProperties = mail.UserProperties;
                newUserProperty = userProperties.Add(((Description)type).Text, OlUserPropertyType.olText, false, 1);
                newUserProperty.Value = text;
            }
            catch (System.Exception ex)
            {
                MLog.Log(ex.Message);
            }
            finally
            {
                if (newUserProperty != null)
                {
                    Marshal.ReleaseComObject(newUserProperty);
                }
                if (userProperties != null)
                {
                    Marshal.ReleaseComObject(userProperties);
                }
            }
        }

        /// <summary>
        /// An absent property is left alone, and any COM error is only logged.
        /// </summary>
        public static void DeleteUserProperty(this MailItem mail, MailPropertyType type)
        {
            //If this fails, the add-in stops working!

            try
            {
                if (mail.UserProperties[((Description)type).Text] != null)
                {
                    mail.UserProperties[((Description)type).Text].Delete();
                    MLog.Log("Deleted property: " + ((Description)type).Text);
                }
            }
            catch(System.Exception ex)
            {
                MLog.Log(ex.Message);
            }
        }

        /// <summary>
        /// Finds the property by its Description text without reading the value, so a yes/no
        /// property holding false still counts as present.
        /// </summary>
        private static bool HasUserProperty(this MailItem mail, MailPropertyType type)
        {
            UserProperties mailUserProps = null;
            UserProperty foundProp = null;
            try
            {
                mailUserProps = mail.UserProperties;

                if (mailUserProps != null)
                {
                    foundProp = mailUserProps.Find(((Description)type).Text);
                    if (foundProp != null)
                    {
                        return true;
                    }
                }
                else
                {
                    MLog.Log("Vellevio: MailProperty, GetUserProperty(0). No mailUserProperties");
                }
            }
            catch (System.Exception ex)
            {
                MLog.Log(ex.Message);
            }
            finally
            {
                if (foundProp != null)
                {
                    Marshal.ReleaseComObject(foundProp);
                }
                if (mailUserProps != null)
                {
                    Marshal.ReleaseComObject(mailUserProps);
                }
            }

            return false;
        }

        /// <summary>
        /// False when the property is missing, and also when its value is not a bool, since the
        /// failed cast is caught. The finally block releases both COM objects even after the return
        /// inside try.
        /// </summary>
        private static bool GetUserProperty(this MailItem mail, MailPropertyType type)
        {
            UserProperties mailUserProps = null;
            UserProperty foundProp = null;
            try
            {
                mailUserProps = mail.UserProperties;
                
                if (mailUserProps != null)
                {
                    foundProp = mailUserProps.Find(((Description)type).Text);
                    if (foundProp != null)
                    {
                        return (bool)foundProp.Value;
                    }
                }
                else
                {
                    MLog.Log("Vellevio: MailProperty, GetUserProperty(0). No mailUserProperties");
                }
            }
            catch(System.Exception ex)
            {
                MLog.Log(ex.Message);
            }
            finally
            {
                if (foundProp != null)
                {
                    Marshal.ReleaseComObject(foundProp);
                }
                if (mailUserProps != null)
                {
                    Marshal.ReleaseComObject(mailUserProps);
                }
            }

            return false;
        }

        /// <summary>
        /// Null when missing, and also null when the value is not a string, since the failed cast
        /// is caught.
        /// </summary>
        private static string GetUserPropertyString(this MailItem mail, MailPropertyType type)
        {
            UserProperties mailUserProps = null;
            UserProperty foundProp = null;
            try
            {
                mailUserProps = mail.UserProperties;

                if (mailUserProps != null)
                {
                    foundProp = mailUserProps.Find(((Description)type).Text);
                    if (foundProp != null)
                    {
                        return (string)foundProp.Value;
                    }
                }
                else
                {
                    MLog.Log("Vellevio: MailProperty, GetUserProperty(0). No mailUserProperties");
                }
            }
            catch (System.Exception ex)
            {
                MLog.Log(ex.Message);
            }
            finally
            {
                if (foundProp != null)
                {
                    Marshal.ReleaseComObject(foundProp);
                }
                if (mailUserProps != null)
                {
                    Marshal.ReleaseComObject(mailUserProps);
                }
            }

            return null;
        }
    }
}
