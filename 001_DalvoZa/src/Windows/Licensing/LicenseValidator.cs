using System;
using System.Collections.Generic;

namespace DalvoZa.Windows.Licensing
{
    /// <summary>
    /// Registers licences for control types. A licence is recorded for a type only when the part's
    /// own validator accepts it for that type's full name and assembly version.
    /// </summary>
    internal static class LicenseValidator
    {
        private static readonly HashSet<Type> licensedTypes = new HashSet<Type>();

        internal static void SetLicense(Type type, string licenseContent)
        {
            DateTime? timeWarning;
            var typeNameVersion = new KeyValuePair<string, string>(type.FullName, type.Assembly.GetName().Version.ToString());
            if (!DalvoZa.ComponentModel.Licensing.LicenseValidator.ValidateLicense(licenseContent, typeNameVersion, out timeWarning))
                return;
            lock (licensedTypes)
                licensedTypes.Add(type);
        }
    }
}
