using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DalvoZa.ComponentModel
{
    /// <summary>
    /// Provides licences from .lic files, as LicFileLicenseProvider does, whose key is a signed XML licence
    /// checked by the part's validator for the requested type.
    /// </summary>
    public class KeyLicFileLicenseProvider : LicFileLicenseProvider
    {
        protected override bool IsKeyValid(string key, Type type)
        {
            var typeNameVersion = new KeyValuePair<string, string>(type.FullName, type.Assembly.GetName().Version.ToString());
            return DalvoZa.ComponentModel.Licensing.LicenseValidator.ValidateLicense(key, typeNameVersion);
        }
    }
}
