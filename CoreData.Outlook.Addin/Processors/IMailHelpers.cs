using CoreData.Common.SystemInformation;

namespace CoreData.Outlook.Addin.Processors
{
    public interface IMailHelpers
    {
        /// <summary>
        /// The Mileage value that marks a mail sent with "Send and File" by this user on this machine.
        /// </summary>
        string GetMileageValue(ISystemInformation systemInformation);
    }
}
