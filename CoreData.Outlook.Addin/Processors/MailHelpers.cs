/*
 * Builds the Mileage value for this user and machine by joining a fixed prefix, the domain, the
 * user name and the hardware id with hyphens, e.g. "FileToCoreData-DOMAIN-user-HWID".
 */
using System;
using CoreData.Common.SystemInformation;

namespace CoreData.Outlook.Addin.Processors
{
    public class MailHelpers : IMailHelpers
    {
        public string GetMileageValue(ISystemInformation systemInformation)
        {
            string[] pieces = { "FileToCoreData", Environment.UserDomainName, Environment.UserName, systemInformation.HardwareId };
            return string.Join("-", pieces);
        }
    }
}
