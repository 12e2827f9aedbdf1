/*
 * Runs the same refusal checks against the LicenseValidator of each of three referenced
 * assemblies, reached through extern aliases because all three declare the type under one
 * namespace and name.
 */
extern alias Part001;
extern alias Part002;
extern alias Part003;
using System;
using System.Collections.Generic;
using Xunit;
using Validator001 = Part001::DalvoZa.ComponentModel.Licensing.LicenseValidator;
using Validator002 = Part002::DalvoZa.ComponentModel.Licensing.LicenseValidator;
using Validator003 = Part003::DalvoZa.ComponentModel.Licensing.LicenseValidator;

namespace DalvoZa.Tests
{
    /// <summary>
    /// Missing and malformed licences are refused by each part's validator; no test makes or signs a licence.
    /// </summary>
    public class LicenseValidatorTests
    {
        private const string TypeName = "DalvoZa.Windows.Controls.DataTreeGrid";
        private static readonly KeyValuePair<string, string> TypeNameVersion = new KeyValuePair<string, string>(TypeName, "1.0.0.0");

        /// <summary>
        /// Each row wraps one validator in a Func so the theory calls all three alike; the out
        /// value is discarded, and every row uses the same type name and version pair.
        /// </summary>
        public static IEnumerable<object[]> Validators()
        {
            yield return new object[] { (Func<string, bool>)(l => { DateTime? w; return Validator001.ValidateLicense(l, TypeNameVersion, out w); }) };
            yield return new object[] { (Func<string, bool>)(l => { DateTime? w; return Validator002.ValidateLicense(l, TypeNameVersion, out w); }) };
            yield return new object[] { (Func<string, bool>)(l => { DateTime? w; return Validator003.ValidateLicense(l, TypeNameVersion, out w); }) };
        }

        [Theory]
        [MemberData(nameof(Validators))]
        public void RefusesMissingOrMalformedLicences(Func<string, bool> validate)
        {
            Assert.False(validate(null));
            Assert.False(validate("not a licence"));
            // Well-formed XML with an empty Details element must still be refused.
            Assert.False(validate("<License><Details /></License>"));
        }
    }
}
