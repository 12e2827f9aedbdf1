/*
 * Checks an XML license string. It parses the License document and rejects it when ValidUntil has
 * passed or when the running build was released after ValidWithBuildsReleasedUntil. It can also
 * check that requested type name and version pairs are listed under Types, and finally verifies
 * the signature over the Details content with the key found under Security. All ValidateLicense
 * overloads funnel into the five-argument one and fill in the out values they do not expose.
 * Validate does the cryptographic part, trying DSA first and RSA when DSA throws, then compares an
 * optional SHA-1 stamp. Every failure, including a missing required node, ends as false rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using DalvoZa.Windows;

namespace DalvoZa.ComponentModel.Licensing
{
    /// <summary>
    /// Holds no state and has only static members; the constants give the element and attribute
    /// names the license XML must use.
    /// </summary>
    internal sealed class LicenseValidator
    {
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
        /// Checks only the dates and the signature, because a null pair array skips the type check.
        /// </summary>
        internal static bool ValidateLicense(string license)
        {
            // The cast passes a null array itself rather than an array holding one null element.
            return ValidateLicense(license, (KeyValuePair<string, string>[])null);
        }

        /// <summary>
        /// ensureAllTypesIncluded is true here, so any requested pair missing from the license
        /// makes the result false.
        /// </summary>
        internal static bool ValidateLicense(string license, params KeyValuePair<string, string>[] typeNameVersions)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            return ValidateLicense(license, typeNameVersions, true, out invalidTypeNameVersions);
        }

        // Validations: license, the types and their version,  the validity in time for the license and the license release time validity.
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            return ValidateLicense(license, typeNameVersions, ensureAllTypesIncluded, out invalidTypeNameVersions);
        }

        /// <summary>
        /// Checks one type and also reports through timeWarning when the build-release limit has
        /// already passed but the license is still accepted.
        /// </summary>
        internal static bool ValidateLicense(string license, KeyValuePair<string, string> typeNameVersion, out DateTime? timeWarning)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            return ValidateLicense(license, new KeyValuePair<string, string>[] { typeNameVersion }, true, out invalidTypeNameVersions, out timeWarning);
        }

        // Validations: license, the types and their version,  the validity in time for the license and the license release time validity.
        // Supports checking for invalid types. Useful in detailed generation of exception messages.
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded, out KeyValuePair<string, string>[] invalidTypeNameVersions)
        {
            DateTime? timeWarning;
            return ValidateLicense(license, typeNameVersions, ensureAllTypesIncluded, out invalidTypeNameVersions, out timeWarning);
        }

        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded, out KeyValuePair<string, string>[] invalidTypeNameVersions, out DateTime? timeWarning)
        {
            // Outputs are cleared first, so every early return, including the catch path, leaves
            // them null unless a later step has set them.
            invalidTypeNameVersions = null;
            timeWarning = null;
            if (license == null)
                return false;
            try
            {
                var licenseDocument = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities that the
                // license text might reference.
                licenseDocument.XmlResolver = null;
                licenseDocument.LoadXml(license);
                // A missing License, Details or Security element gives a null node here and a
                // NullReferenceException later, which the catch turns into false.
                var licenseDocumentElement = licenseDocument.SelectSingleNode(string.Format("/{0}", LicenseNodeName));
                var detailsNode = licenseDocumentElement.SelectSingleNode(string.Format("{0}", DetailsNodeName));
                var validUntilNode = detailsNode.SelectSingleNode(string.Format("{0}", ValidUntilNodeName));
                DateTime validUntil;
                // A missing or unparseable ValidUntil means no expiry; a parsed value earlier than
                // the current UTC time rejects the license outright.
                if (validUntilNode != null && System.DateTime.TryParse(validUntilNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out validUntil)
                    && validUntil < System.DateTime.UtcNow)
                    return false;
                var validWithBuildsReleasedUntilNode = detailsNode.SelectSingleNode(string.Format("{0}", ValidWithBuildsReleasedUntilNodeName));
                DateTime validWithBuildsReleasedUntil;
                // When the limit is missing or unparseable, a fixed fallback date is used, so
                // every license has some build-release limit.
                if (validWithBuildsReleasedUntilNode == null || !System.DateTime.TryParse(validWithBuildsReleasedUntilNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out validWithBuildsReleasedUntil))
                    validWithBuildsReleasedUntil = new System.DateTime(2013, 12, 31);
                // Passing this limit is only a warning; the license stays valid for builds
                // released on or before it.
                if (validWithBuildsReleasedUntil < System.DateTime.UtcNow)
                    timeWarning = validWithBuildsReleasedUntil;
                // Only the date part of the limit is compared, so a build released on the limit
                // day itself is accepted.
                if (BuildInfo.ReleaseDate > validWithBuildsReleasedUntil.Date)
                    return false;
                if (typeNameVersions != null)
                {
                    // The list starts as a copy of the requested pairs, and each pair the license
                    // lists is removed; what remains is not covered by the license. For requested
                    // (A,1) and (B,2) and a license listing only A version 1, the result is
                    // [(B,2)].
                    var invalidTypeNameVersionsList = new List<KeyValuePair<string, string>>(typeNameVersions);
                    var typeNodes = detailsNode.SelectNodes(string.Format("{0}/{1}", TypesNodeName, TypeNodeName));
                    foreach (XmlNode typeNode in typeNodes)
                    {
                        var typeNameNode = typeNode.SelectSingleNode(string.Format("@{0}", NameNodeName));
                        var typeVersionNode = typeNode.SelectSingleNode(string.Format("@{0}", VersionNodeName));
                        // List.Remove drops one occurrence per call, so the loop runs until every
                        // duplicate of a matching pair is gone. Name and version are both
                        // compared, case-sensitively. A Type node missing either attribute throws
                        // and yields false.
                        while (invalidTypeNameVersionsList.Remove(new KeyValuePair<string, string>(typeNameNode.Value, typeVersionNode.Value)))
                            ;
                    }
                    if (invalidTypeNameVersionsList.Count > 0)
                    {
                        invalidTypeNameVersions = invalidTypeNameVersionsList.ToArray();
                        // When ensureAllTypesIncluded is false, the missing pairs are only
                        // reported and the signature is still checked.
                        if (ensureAllTypesIncluded)
                            return false;
                    }
                }
                string version = string.Empty;
                // The signed data is the exact inner XML text of Details, so any reformatting
                // inside that element breaks verification.
                var value = detailsNode.InnerXml;
                var securityNode = licenseDocumentElement.SelectSingleNode(string.Format("{0}", SecurityNodeName));
                var publicKeyNode = securityNode.SelectSingleNode(string.Format("{0}", PublicKeyNodeName));
                // A PublicKey element holds a key in XML form. Otherwise PublicKeyCsp must exist
                // and hold a Base64 CSP blob, which the Csp version string marks for Validate.
                var publicKey = (publicKeyNode != null) ? publicKeyNode.InnerXml : securityNode.SelectSingleNode(string.Format("{0}", PublicKeyCspNodeName)).InnerText;
                if (publicKeyNode == null)
                    version = "Csp";
                var signature = securityNode.SelectSingleNode(string.Format("{0}", SignatureNodeName)).InnerText;
                var stampNode = securityNode.SelectSingleNode(string.Format("{0}", StampNodeName));
                // The stamp is optional; when it is absent, only the signature is checked.
                var stamp = (stampNode != null) ? stampNode.InnerText : null;
                // Verify the signature of the entire details node data with the public key.
                // If the optional stamp is present, it must match the hash of the key, details and signature.
                return Validate(value, publicKey, signature, stamp, version);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// An empty version makes Validate read the key as XML rather than as a CSP blob.
        /// </summary>
        internal static bool Validate(string value, string publicKey, string signature, string stamp)
        {
            return Validate(value, publicKey, signature, stamp, string.Empty);
        }

        /// <summary>
        /// Returns true only when the signature verifies and, if a stamp is given, the stamp
        /// matches; any exception gives false.
        /// </summary>
        internal static bool Validate(string value, string publicKey, string signature, string stamp, string version)
        {
            try
            {
                byte[] data;
                bool valid;
                try
                {
                    // If importing the key or verifying with DSA throws, for example because the
                    // key is an RSA key, the catch retries with RSA. A DSA result of false without
                    // an exception never falls through to RSA.
                    var dsa = new DSACryptoServiceProvider();
                    if (version == "Csp")
                        dsa.ImportCspBlob(System.Convert.FromBase64String(publicKey));
                    else
                        dsa.FromXmlString(publicKey);
                    data = System.Text.Encoding.UTF8.GetBytes(value);
                    var signatureBytes = System.Convert.FromBase64String(signature);
                    valid = dsa.VerifyData(data, signatureBytes);
                }
                catch
                {
                    var rsa = new RSACryptoServiceProvider();
                    if (version == "Csp")
                        rsa.ImportCspBlob(System.Convert.FromBase64String(publicKey));
                    else
                        rsa.FromXmlString(publicKey);
                    data = System.Text.Encoding.UTF8.GetBytes(value);
                    var signatureBytes = System.Convert.FromBase64String(signature);
                    // RSA verification hashes the UTF-8 bytes of the value with SHA-256.
                    valid = rsa.VerifyData(data, "SHA256", signatureBytes);
                }
                if (valid)
                {
                    if (stamp != null)
                    {
                        // The stamp covers the key, the value and the signature wrapped in fixed
                        // tags, so changing any of the three changes the expected stamp.
                        data = System.Text.Encoding.UTF8.GetBytes(string.Format("<Key>{0}</Key><Value>{1}</Value><Signature>{2}</Signature>", publicKey, value, signature));
                        byte[] stampBytes;
                        try
                        {
                            var stampSHA1 = new SHA1Managed();
                            stampBytes = stampSHA1.ComputeHash(data);
                        }
                        catch
                        {
                            // SHA1Cng is the fallback when the managed SHA-1 implementation
                            // throws, for example on systems that enforce FIPS-validated
                            // algorithms.
                            var stampSHA1 = new SHA1Cng();
                            stampBytes = stampSHA1.ComputeHash(data);
                        }
                        var expectedStamp = System.Convert.ToBase64String(stampBytes);
                        // The Base64 strings are compared exactly and case-sensitively.
                        return stamp == expectedStamp;
                    }
                    else
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
