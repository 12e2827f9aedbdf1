/*
 * Decides whether a license XML string is acceptable. It rejects a passed ValidUntil date,
 * computes a build cutoff that can raise a warning or reject builds released after it, and checks
 * that the requested type name and version pairs are listed under Details. It then verifies the
 * signature over the Details inner XML with the embedded public key, trying DSA first and RSA with
 * SHA-256 after that, and checks an optional SHA-1 stamp. All overloads funnel into the
 * five-parameter form, and any exception during parsing or verification yields false.
 */
namespace DalvoZa.ComponentModel.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;

    internal sealed class LicenseValidator
    {
        /// <summary>
        /// Name and Version are read as attributes of each Types/Type element; the other names are
        /// element names.
        /// </summary>
        internal const string TypeNodeName = "Type";
        internal const string NameNodeName = "Name";
        internal const string VersionNodeName = "Version";

        internal const string TypesNodeName = "Types";

        internal const string DetailsNodeName = "Details";
        internal const string PublicKeyNodeName = "PublicKey";
        internal const string PublicKeyCspNodeName = "PublicKeyCsp";
        internal const string SignatureNodeName = "Signature";
        internal const string StampNodeName = "Stamp";
        internal const string SecurityNodeName = "Security";
        internal const string LicenseNodeName = "License";
        internal const string ValidWithBuildsReleasedUntilNodeName = "ValidWithBuildsReleasedUntil";
        internal const string ValidUntilNodeName = "ValidUntil";

        /// <summary>
        /// Passing no pairs means the type check is skipped entirely.
        /// </summary>
        internal static bool ValidateLicense(string license)
        {
            return ValidateLicense(license, null);
        }
        /// <summary>
        /// Missing types cause rejection in this overload because ensureAllTypesIncluded is true.
        /// </summary>
        internal static bool ValidateLicense(string license, params KeyValuePair<string, string>[] typeNameVersions)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            return ValidateLicense(license, typeNameVersions, true, out invalidTypeNameVersions);
        }
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            return ValidateLicense(license, typeNameVersions, ensureAllTypesIncluded, out invalidTypeNameVersions);
        }
        /// <summary>
        /// The only overload that returns the build-cutoff warning to the caller.
        /// </summary>
        internal static bool ValidateLicense(string license, KeyValuePair<string, string> typeNameVersion, out DateTime? timeWarning)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            return ValidateLicense(license, new KeyValuePair<string, string>[] { typeNameVersion }, true, out invalidTypeNameVersions, out timeWarning);
        }
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded, out KeyValuePair<string, string>[] invalidTypeNameVersions)
        {
            DateTime? timeWarning;
            return ValidateLicense(license, typeNameVersions, ensureAllTypesIncluded, out invalidTypeNameVersions, out timeWarning);
        }
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded, out KeyValuePair<string, string>[] invalidTypeNameVersions, out DateTime? timeWarning)
        {
            // Outputs are cleared first, so every early return leaves them null.
            invalidTypeNameVersions = null;
            timeWarning = null;
            if (license == null)
                return false;
            try
            {
                var xmlDocument = new XmlDocument();
                // With no resolver, LoadXml does not fetch external entities or DTDs.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(license);
                // A missing License, Details or Security element leads to a null dereference that
                // the outer catch turns into false.
                var licenseNode = xmlDocument.SelectSingleNode($"/{LicenseNodeName}");

                var detailsNode = licenseNode.SelectSingleNode($"{DetailsNodeName}");
                var validUntilNode = detailsNode.SelectSingleNode($"{ValidUntilNodeName}");
                DateTime validUntil;
                // ValidUntil is optional. A value that cannot be parsed counts as absent, and a
                // parsed value is compared with the current UTC time.
                if (validUntilNode != null && DateTime.TryParse(validUntilNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out validUntil) && validUntil < DateTime.UtcNow)
                    return false;
                var validWithBuildsReleasedUntilNode = detailsNode.SelectSingleNode($"{ValidWithBuildsReleasedUntilNodeName}");
                DateTime validWithBuildsReleasedUntil;
                // When the element is missing or cannot be parsed, a fixed built-in cutoff is
                // used.
                if (validWithBuildsReleasedUntilNode == null || !DateTime.TryParse(validWithBuildsReleasedUntilNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out validWithBuildsReleasedUntil))
                    validWithBuildsReleasedUntil = new DateTime(2013, 12, 31);
                // A cutoff in the past only sets a warning. Rejection happens only when the
                // build's release date is later than the cutoff date.
                if (validWithBuildsReleasedUntil < DateTime.UtcNow)
                    timeWarning = validWithBuildsReleasedUntil;
                if (BuildInfo.ReleaseDate > validWithBuildsReleasedUntil.Date)
                    return false;

                if (typeNameVersions != null)
                {
                    // Works on a copy, so the caller's array is not changed. Each listed type
                    // removes every equal pair, duplicates included, and matching requires exact
                    // equality of both name and version.
                    var fit = new List<KeyValuePair<string, string>>(typeNameVersions);
                    foreach (XmlNode typeNode in detailsNode.SelectNodes($"{TypesNodeName}/{TypeNodeName}"))
                    {
                        var nameNode = typeNode.SelectSingleNode($"@{NameNodeName}");
                        var versionNode = typeNode.SelectSingleNode($"@{VersionNodeName}");
                        while (fit.Remove(new KeyValuePair<string, string>(nameNode.Value, versionNode.Value))) { }
                    }
                    // Leftover pairs are always reported. When not all types are required,
                    // checking continues to the signature.
                    if (fit.Count > 0)
                    {
                        invalidTypeNameVersions = fit.ToArray();
                        if (ensureAllTypesIncluded)
                            return false;
                    }
                }

                var versionString = string.Empty;
                // The signed text is the Details inner XML as re-serialized, so it must match the
                // signed form exactly.
                var value = detailsNode.InnerXml;
                var securityNode = licenseNode.SelectSingleNode($"{SecurityNodeName}");
                var publicKeyNode = securityNode.SelectSingleNode($"{PublicKeyNodeName}");
                // A PublicKey element holds an XML key. Otherwise PublicKeyCsp text is used as a
                // base64 CSP blob, marked by the "Csp" version string.
                var publicKey = publicKeyNode != null ? publicKeyNode.InnerXml : securityNode.SelectSingleNode($"{PublicKeyCspNodeName}").InnerText;
                if (publicKeyNode == null)
                    versionString = "Csp";
                var signature = securityNode.SelectSingleNode($"{SignatureNodeName}").InnerText;
                var stampNode = securityNode.SelectSingleNode($"{StampNodeName}");
                // Stamp is optional; null skips the stamp check.
                var stamp = stampNode != null ? stampNode.InnerText : null;
                return Validate(value, publicKey, signature, stamp, versionString);
            }
            catch { }
            return false;
        }

        internal static bool Validate(string value, string publicKey, string signature, string stamp)
        {
            // An empty version means the key is in XML form.
            return Validate(value, publicKey, signature, stamp, string.Empty);
        }
        internal static bool Validate(string value, string publicKey, string signature, string stamp, string version)
        {
            try
            {
                byte[] bytes;
                bool verificationResult;
                // Any exception in the DSA attempt, such as a key that is not DSA, falls through
                // to RSA with the same inputs. A DSA check that simply returns false does not fall
                // back.
                try
                {
                    var dsa = new DSACryptoServiceProvider();
                    if (version == "Csp")
                        dsa.ImportCspBlob(Convert.FromBase64String(publicKey));
                    else
                        dsa.FromXmlString(publicKey);
                    bytes = Encoding.UTF8.GetBytes(value);
                    var signatureBytes = Convert.FromBase64String(signature);
                    verificationResult = dsa.VerifyData(bytes, signatureBytes);
                }
                catch
                {
                    var rsa = new RSACryptoServiceProvider();
                    if (version == "Csp")
                        rsa.ImportCspBlob(Convert.FromBase64String(publicKey));
                    else
                        rsa.FromXmlString(publicKey);
                    bytes = Encoding.UTF8.GetBytes(value);
                    var signatureBytes = Convert.FromBase64String(signature);
                    verificationResult = rsa.VerifyData(bytes, "SHA256", signatureBytes);
                }

                if (verificationResult)
                    if (stamp != null)
                    {
                        // The stamp must equal the base64 SHA-1 hash of the key, value and
                        // signature wrapped in these tags, compared as exact strings.
                        bytes = Encoding.UTF8.GetBytes($"<Key>{publicKey}</Key><Value>{value}</Value><Signature>{signature}</Signature>");
                        byte[] hashBytes;
                        // CryptoNG available only on Windows Vista and later
                        try
                        {
                            // SHA1Managed is tried first, and SHA1Cng is used if it throws.
                            var sha1 = new SHA1Managed();
                            hashBytes = sha1.ComputeHash(bytes);
                        }
                        catch
                        {
                            var sha1Cng = new SHA1Cng();
                            hashBytes = sha1Cng.ComputeHash(bytes);
                        }
                        return stamp == Convert.ToBase64String(hashBytes);
                    }
                    else
                        return true;
            }
            catch { }
            // Reached when the signature fails verification or an exception was caught.
            return false;
        }
    }
}
