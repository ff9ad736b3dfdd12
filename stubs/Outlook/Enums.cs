// Stand-in for the Outlook object model's enumerations: only the values the callers and this stand-in use.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }

    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }

    public enum OlSaveAsType { olTXT = 0, olRTF = 1, olMSG = 3, olHTML = 5, olMSGUnicode = 9 }

    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16 }

    public enum OlUserPropertyType { olText = 1 }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olExchangeRemoteUserAddressEntry = 5, olSmtpAddressEntry = 30 }

    public enum OlFormRegionIcon { olFormRegionIconDefault = 1 }
}
