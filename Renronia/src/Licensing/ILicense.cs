/*
 * Describes a licence: the application and customer it is issued to, its expiry date, an active
 * flag, and two module lists, one for available and one for issued modules.
 */
using System;
using System.Collections.Generic;

namespace Renronia.Licensing
{
    public enum LicenseType { SiteLicense, MachineLicense }

    /// <summary>
    /// What IssueLicense fills in from a decoded licence.
    /// </summary>
    public interface ILicense
    {
        List<Module> AvailableModules { get; }
        List<Module> IssuedModules { get; }
        string ApplicationCode { get; set; }
        string ApplicationName { get; set; }
        string CustomerCode { get; set; }
        string CustomerName { get; set; }
        int CustomerId { get; set; }
        DateTime ExpirationDate { get; set; }
        bool IsActive { get; set; }
    }
}
