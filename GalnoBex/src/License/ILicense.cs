using System;
using System.Collections.Generic;
using GalnoBex.Data;

namespace GalnoBex.License
{
    /// <summary>
    /// Kind of module value. Stored by name; the second names are the same kinds.
    /// </summary>
    public enum LicenseModuleType
    {
        Bool,
        Single,
        IntegerValue,
        BooleanValue = Bool,
        SingleLicense = Single
    }

    public interface IApplicationModule : ILoaderGuid, ISaver, IDeleterGuid
    {
        string Code { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        string Value { get; set; }
        bool IsActive { get; set; }
        LicenseModuleType ModuleType { get; set; }
    }

    public interface ILicense
    {
        List<IApplicationModule> AvailableModules { get; }
        List<IApplicationModule> IssuedModules { get; }
        string ApplicationCode { get; set; }
        string ApplicationName { get; set; }
        string CustomerCode { get; set; }
        string CustomerName { get; set; }
        int CustomerId { get; set; }
        DateTime ExpirationDate { get; set; }
        bool IsActive { get; set; }
    }

    /// <summary>
    /// A module of the running application, licensed and permitted or not.
    /// </summary>
    public interface IModule
    {
        bool IsLicensed { get; }
        bool HasPermission { get; }
    }
}
