extern alias Part001;
extern alias Part002;
extern alias Part003;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;
using Validator001 = Part001::DalvoZa.ComponentModel.Licensing.LicenseValidator;
using Validator002 = Part002::DalvoZa.ComponentModel.Licensing.LicenseValidator;
using Validator003 = Part003::DalvoZa.ComponentModel.Licensing.LicenseValidator;

namespace DalvoZa.Tests
{
    /// <summary>
    /// Each licence here is refused for one reason; none is made that the validators accept.
    /// </summary>
    public class LicenseValidatorTests
    {
        private const string TypeName = "DalvoZa.Windows.Controls.DataTreeGrid";
        private static readonly KeyValuePair<string, string> TypeNameVersion = new KeyValuePair<string, string>(TypeName, "1.0.0.0");
        private static readonly DateTime ReleaseDate = Part001::DalvoZa.BuildInfo.ReleaseDate;

        public static IEnumerable<object[]> Validators()
        {
            yield return new object[] { (Func<string, bool>)(l => { DateTime? w; return Validator001.ValidateLicense(l, TypeNameVersion, out w); }) };
            yield return new object[] { (Func<string, bool>)(l => { DateTime? w; return Validator002.ValidateLicense(l, TypeNameVersion, out w); }) };
            yield return new object[] { (Func<string, bool>)(l => { DateTime? w; return Validator003.ValidateLicense(l, TypeNameVersion, out w); }) };
        }

        private static string SignedLicense(DateTime validUntil, DateTime? buildsReleasedUntil, string typeName, Func<string, string> tamper = null)
        {
            var details = new XmlDocument();
            details.LoadXml(string.Format("<Details><ValidUntil>{0:yyyy-MM-dd}</ValidUntil>{1}<Types><Type Name=\"{2}\" Version=\"1.0.0.0\" /></Types></Details>",
                validUntil, buildsReleasedUntil == null ? "" : string.Format("<ValidWithBuildsReleasedUntil>{0:yyyy-MM-dd}</ValidWithBuildsReleasedUntil>", buildsReleasedUntil), typeName));
            var value = details.DocumentElement.InnerXml;
            using (var rsa = RSA.Create(2048))
            {
                var signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(value), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                if (tamper != null)
                    value = tamper(value);
                return string.Format("<License><Details>{0}</Details><Security><PublicKey>{1}</PublicKey><Signature>{2}</Signature></Security></License>",
                    value, rsa.ToXmlString(false), signature);
            }
        }

        [Theory]
        [MemberData(nameof(Validators))]
        public void RefusesMissingOrMalformedLicences(Func<string, bool> validate)
        {
            Assert.False(validate(null));
            Assert.False(validate("not a licence"));
            Assert.False(validate("<License><Details /></License>"));
        }

        [Theory]
        [MemberData(nameof(Validators))]
        public void RefusesAnExpiredLicence(Func<string, bool> validate)
        {
            Assert.False(validate(SignedLicense(DateTime.UtcNow.AddDays(-1), ReleaseDate.AddYears(1), TypeName)));
        }

        [Theory]
        [MemberData(nameof(Validators))]
        public void RefusesALicenceForAnotherType(Func<string, bool> validate)
        {
            Assert.False(validate(SignedLicense(DateTime.UtcNow.AddYears(1), ReleaseDate.AddYears(1), "DalvoZa.Windows.Controls.GanttChartView")));
        }

        [Theory]
        [MemberData(nameof(Validators))]
        public void RefusesALicenceForOlderBuilds(Func<string, bool> validate)
        {
            Assert.False(validate(SignedLicense(DateTime.UtcNow.AddYears(1), ReleaseDate.AddDays(-1), TypeName)));
            // Without the node, builds released after 2013 are refused.
            Assert.False(validate(SignedLicense(DateTime.UtcNow.AddYears(1), null, TypeName)));
        }

        [Theory]
        [MemberData(nameof(Validators))]
        public void RefusesABadlySignedLicence(Func<string, bool> validate)
        {
            var later = DateTime.UtcNow.AddYears(2).ToString("yyyy-MM-dd");
            Assert.False(validate(SignedLicense(DateTime.UtcNow.AddYears(1), ReleaseDate.AddYears(1), TypeName,
                v => v.Replace(DateTime.UtcNow.AddYears(1).ToString("yyyy-MM-dd"), later))));
        }

        [Fact]
        public void SetLicenseRecordsNoTypeForALicenceThatFails()
        {
            Part001::DalvoZa.Windows.Licensing.LicenseValidator.SetLicense(typeof(LicenseValidatorTests),
                SignedLicense(DateTime.UtcNow.AddDays(-1), ReleaseDate.AddYears(1), typeof(LicenseValidatorTests).FullName));
            Assert.False(Part001::DalvoZa.Windows.Licensing.LicenseValidator.IsLicensed(typeof(LicenseValidatorTests)));
        }
    }
}
