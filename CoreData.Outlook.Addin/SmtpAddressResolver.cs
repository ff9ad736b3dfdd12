using CoreData.Common;
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Reflection;

namespace CoreData.Outlook.Addin
{
    public class SmtpAddressResolver : ISmtpAddressResolver
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string MapiAddressProperty = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        private readonly IMarshal _marshal;

        public SmtpAddressResolver(IMarshal marshal)
        {
            _marshal = marshal;
        }

        /// <summary>
        /// Looks up the SMTP address only for Exchange ("EX") senders; every other sender type
        /// returns SenderEmailAddress as it is.
        /// </summary>
        public string GetSenderAddress(MailItem mi, bool logExtended = false)
        {
            if (mi == null)
            {
                throw new ArgumentNullException();
            }

            // For Exchange senders SenderEmailAddress holds an Exchange address rather than SMTP,
            // so the address entry is queried instead.
            if (mi.SenderEmailType == "EX")
            {
                AddressEntry sender = mi.Sender;

                if (logExtended)
                    Log.Info($"GetSenderAddress() - sender - name: {sender?.Name ?? "null"}, address: {sender?.Address ?? "null"}, type: {sender?.AddressEntryUserType.ToString() ?? "null"}");

                try
                {
                    if (sender == null)
                    {
                        Log.Warn("GetSenderSMTPAddress. Sender type is exchange server, but sender wasn't found. Mail address will be used : " + mi.SenderEmailAddress);
                        return mi.SenderEmailAddress;
                    }

                    // Exchange users and remote users expose PrimarySmtpAddress; all other entry
                    // types go through the MAPI property.
                    if (sender.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry 
                        || sender.AddressEntryUserType == OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                    {
                        ExchangeUser exchUser = sender.GetExchangeUser();

                        if (logExtended)
                            Log.Info($"GetSenderAddress() - exchUser - primarySmtp: {exchUser?.PrimarySmtpAddress ?? "null"}");

                        try
                        {
                            // A null ExchangeUser returns null here rather than the fallback
                            // address.
                            return exchUser?.PrimarySmtpAddress;
                        }
                        catch (Exception exc)
                        {
                            // After logging, control falls through to the SenderEmailAddress
                            // fallback at the end.
                            Log.Error($"PrimarySmtpAddress was fallen. Sender: {sender.Name}", exc);
                        }
                        finally
                        {
                            // COM objects are released in finally blocks so every return and
                            // exception path frees the Outlook reference.
                            _marshal.ReleaseComObject(exchUser);
                        }
                    }
                    else
                    {
                        PropertyAccessor accessor = null;
                        try
                        {
                            accessor = sender.PropertyAccessor;
                            string smtpAddress = null;
                            try
                            {
                                smtpAddress = accessor.GetProperty(MapiAddressProperty) as string;

                                if (logExtended)
                                    Log.Info($"GetSenderAddress() - propertyAccessor: {smtpAddress ?? "null"}");
                            }
                            catch (Exception ex)
                            {
                                if (logExtended)
                                    Log.Error("GetSenderAddress() - Error extracting MapiAddress: " + ex.Message);

                                // Rethrown so that the outer catch logs the failure and the method
                                // falls back to SenderEmailAddress.
                                throw ex;
                            }
                            return smtpAddress;
                        }
                        catch (Exception exp)
                        {
                            Log.Error($"MIME property isn't present in the mail message properties. Sender: {sender.Name}", exp);
                        }
                        finally
                        {
                            _marshal.ReleaseComObject(accessor);
                        }
                    }
                }
                finally
                {
                    _marshal.ReleaseComObject(sender);
                }
            }


            if (logExtended)
                Log.Info($"GetSenderAddress() - result is: {mi.SenderEmailAddress ?? "null"}");

            return mi.SenderEmailAddress;
        }

        /// <summary>
        /// Reads the MAPI address property first and tries the Exchange lookup only when that read
        /// throws; a non-string value yields null.
        /// </summary>
        public string GetRecipientAddress(Recipient recipient)
        {
            PropertyAccessor accessor = recipient.PropertyAccessor;
            try
            {
                return accessor.GetProperty(MapiAddressProperty) as string;
            }
            catch (Exception exc)
            {
                Log.Error($"MIME property isn't present in the mail message properties. Recipient: {recipient.Name}", exc);
                return GetExchangeRecipientAddress(recipient);
            }
            finally
            {
                _marshal.ReleaseComObject(accessor);
            }
        }

        private string GetExchangeRecipientAddress(Recipient recipient)
        {
            // If Resolve fails or there is no address entry, the result is null.
            AddressEntry addressEntry = recipient.Resolve() ? recipient.AddressEntry : null;
            if (addressEntry != null)
            {
                ExchangeUser exchangeUser = addressEntry.GetExchangeUser();
                try
                {
                    return exchangeUser?.PrimarySmtpAddress;
                }
                finally
                {
                    _marshal.ReleaseComObject(exchangeUser);
                    _marshal.ReleaseComObject(addressEntry);
                }
            }

            return null;
        }
    }
}
