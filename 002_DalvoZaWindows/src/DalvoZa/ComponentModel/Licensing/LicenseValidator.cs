/*
 * Checks an XML license string. It parses the License element and rejects the license when its
 * expiry or build-date limit is exceeded. It can also require a list of type name and version
 * pairs to be covered. It then verifies a signature over the exact inner XML of the Details
 * element. The ValidateLicense overloads only fill in defaults or discard unwanted out values
 * before reaching the five-argument form, which does all the parsing and hands the details text,
 * public key, signature and optional stamp to Validate. Validate tries a DSA key first, falls back
 * to RSA with SHA-256, and then compares the stamp with a SHA-1 hash. Every failure, including
 * malformed XML, missing nodes or bad keys, is swallowed and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace DalvoZa.ComponentModel.Licensing
{

    /// <summary>
    /// Provides a license validator service for the bundled components.
    /// </summary>
    internal sealed class LicenseValidator
    {

        #region License validation
        /// <summary>
        /// Provides the type node name, within a Type element.
        /// </summary>
        internal const string TypeNodeName = "Type";
        /// <summary>
        /// Provides the name attribute / node name, within a Type element.
        /// </summary>
        internal const string NameNodeName = "Name";
        /// <summary>
        /// Provides the version attribute / node name, within a Type element.
        /// </summary>
        internal const string VersionNodeName = "Version";
        /// <summary>
        /// Provides the types node name, within a License element, within a Details node.
        /// </summary>
        internal const string TypesNodeName = "Types";
        /// <summary>
        /// Provides the details node name, within a License element.
        /// </summary>
        internal const string DetailsNodeName = "Details";
        /// <summary>
        /// Provides the public key node name, within a License element, within a Security node.
        /// </summary>
        internal const string PublicKeyNodeName = "PublicKey";
        /// <summary>
        /// Provides the public key csp node name, within a License element, within a Security node.
        /// </summary>
        internal const string PublicKeyCspNodeName = "PublicKeyCsp";
        /// <summary>
        /// Provides the signature (encrypted hash value) node name, within a License element, within a Security node.
        /// </summary>
        internal const string SignatureNodeName = "Signature";
        /// <summary>
        /// Provides the stamp node name, within a License element, within a Security node.
        /// </summary>
        internal const string StampNodeName = "Stamp";
        /// <summary>
        /// Provides the security node name, within a License element.
        /// </summary>
        internal const string SecurityNodeName = "Security";
        /// <summary>
        /// Provides the license node name.
        /// </summary>
        internal const string LicenseNodeName = "License";
        /// <summary>
        /// Provides the valid with builds released until node name, within a License element, within a Details node.
        /// </summary>
        internal const string ValidWithBuildsReleasedUntilNodeName = "ValidWithBuildsReleasedUntil";
        /// <summary>
        /// Provides the valid until node name, within a License element, within a Details node.
        /// </summary>
        internal const string ValidUntilNodeName = "ValidUntil";

        #endregion

        #region License validation
        /// <summary>
        /// Validates the specified license, as a String.
        /// </summary>
        internal static bool ValidateLicense(string license)
        {
            // A null type list skips the type coverage check entirely, so only the dates and the
            // signature decide the result.
            return ValidateLicense(license, (KeyValuePair<string, string>[])null);
        }
        /// <summary>
        /// Validates the specified license, as a String, and the given type name versions.
        /// </summary>
        internal static bool ValidateLicense(string license, params KeyValuePair<string, string>[] typeNameVersions)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            // Every listed pair must appear in the license; the list of missing pairs is
            // discarded.
            return ValidateLicense(license, typeNameVersions, true, out invalidTypeNameVersions);
        }
        /// <summary>
        /// Validates the specified license, as a String, and the given type name versions, as indicated, in case that all types should be included in the given license.
        /// </summary>
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            // Same as the params overload, but the caller chooses whether missing pairs make the
            // license invalid.
            return ValidateLicense(license, typeNameVersions, ensureAllTypesIncluded, out invalidTypeNameVersions);
        }
        /// <summary>
        /// Validates the specified license, as a String, and the given type name versions.
        /// </summary>
        internal static bool ValidateLicense(string license, KeyValuePair<string, string> typeNameVersion, out DateTime? timeWarning)
        {
            KeyValuePair<string, string>[] invalidTypeNameVersions;
            // Wraps the single pair in a one-element array and requires it to be listed, while
            // passing back any build-date warning.
            return ValidateLicense(license, new KeyValuePair<string, string>[] { typeNameVersion }, true, out invalidTypeNameVersions, out timeWarning);
        }
        /// <summary>
        /// Validates the specified license, as a String, and the given type name versions, as indicated, in case that all types should be included in the given License.
        /// </summary>
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded, out KeyValuePair<string, string>[] invalidTypeNameVersions)
        {
            DateTime? timeWarning;
            // Drops the build-date warning; callers that need it use the single-pair overload or
            // the full form.
            return ValidateLicense(license, typeNameVersions, ensureAllTypesIncluded, out invalidTypeNameVersions, out timeWarning);
        }
        /// <summary>
        /// Validates the specified license, as a String, and the given type name versions, as indicated, in case that all types should be included in the given license.
        /// </summary>
        internal static bool ValidateLicense(string license, KeyValuePair<string, string>[] typeNameVersions, bool ensureAllTypesIncluded, out KeyValuePair<string, string>[] invalidTypeNameVersions, out DateTime? timeWarning)
        {
            // Out values are cleared first, so every early return, including the catch path,
            // leaves them null unless they are set below.
            invalidTypeNameVersions = null;
            timeWarning = null;
            // A null license is rejected before parsing; malformed text throws in LoadXml and is
            // turned into false by the catch.
            if (license == null)
                return false;
            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(license);

                // If the root element is not License, licenseNode is null and the next call
                // throws, which the catch turns into false; the same holds for a missing Details
                // element.
                var licenseNode = document.SelectSingleNode(string.Format("/{0}", LicenseNodeName));

                var detailsNode = licenseNode.SelectSingleNode(string.Format("{0}", DetailsNodeName));
                var validUntilNode = detailsNode.SelectSingleNode(string.Format("{0}", ValidUntilNodeName));
                DateTime validUntil;
                // ValidUntil is optional: when it is absent or cannot be parsed as an
                // invariant-culture date, the license never expires; otherwise any current UTC
                // instant past it rejects the license.
                if (validUntilNode != null && DateTime.TryParse(validUntilNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out validUntil))
                    if (validUntil < DateTime.UtcNow)
                        return false;
                var validWithBuildsReleasedUntilNode = detailsNode.SelectSingleNode(string.Format("{0}", ValidWithBuildsReleasedUntilNodeName));
                DateTime validWithBuildsReleasedUntil;
                // When ValidWithBuildsReleasedUntil is missing or cannot be parsed, it falls back
                // to a fixed default, so every license ends up with a build-date limit.
                if (validWithBuildsReleasedUntilNode == null || !DateTime.TryParse(validWithBuildsReleasedUntilNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out validWithBuildsReleasedUntil))
                    validWithBuildsReleasedUntil = new DateTime(2013, 12, 31); // New expired license warning date, by default.
                // A limit that has already passed does not reject the license by itself; it only
                // sets timeWarning for the caller.
                if (validWithBuildsReleasedUntil < DateTime.UtcNow)
                    timeWarning = validWithBuildsReleasedUntil;
                // BuildInfo.ReleaseDate is compared with the limit's Date, so the time of day
                // written in the limit is ignored.
                if (BuildInfo.ReleaseDate > validWithBuildsReleasedUntil.Date)
                    return false;

                if (typeNameVersions != null)
                {
                    // Works on a copy so the caller's array is untouched; each Type entry in the
                    // license strikes its exact Name and Version pair out of the copy.
                    List<KeyValuePair<string, string>> typeNameVersionList = new List<KeyValuePair<string, string>>(typeNameVersions);
                    foreach (XmlNode typeNode in detailsNode.SelectNodes(string.Format("{0}/{1}", TypesNodeName, TypeNodeName)))
                    {
                        // A Type element that lacks either attribute yields a null node and throws
                        // on .Value, which fails the whole license.
                        var nameNode = typeNode.SelectSingleNode(string.Format("@{0}", NameNodeName));
                        // The removal loop repeats because List.Remove drops only the first match,
                        // so duplicate requested pairs are all cleared; both strings must match
                        // exactly, including case.
                        var versionNode = typeNode.SelectSingleNode(string.Format("@{0}", VersionNodeName));
                        while (typeNameVersionList.Remove(new KeyValuePair<string, string>(nameNode.Value, versionNode.Value)));
                    }
                    // For example, requesting (Grid, 2.0) and (Chart, 2.0) against a license
                    // listing only Grid 2.0 leaves Chart 2.0, which is reported back; with
                    // ensureAllTypesIncluded false the signature is still checked and its result
                    // returned.
                    if (typeNameVersionList.Count > 0)
                    {
                        invalidTypeNameVersions = typeNameVersionList.ToArray();
                        if (ensureAllTypesIncluded)
                            return false;
                    }
                }
                // Determine the licensing key format.
                string version = string.Empty;

                // The signature covers the Details element's InnerXml string as serialized here,
                // so any change to its elements, attributes or text breaks verification.
                var detailsInfo = detailsNode.InnerXml;
                var securityNode = licenseNode.SelectSingleNode(string.Format("{0}", SecurityNodeName));
                var publicKeyNode = securityNode.SelectSingleNode(string.Format("{0}", PublicKeyNodeName));
                string publicKey;
                // A key in PublicKey is taken as inner markup for FromXmlString. Otherwise
                // PublicKeyCsp must exist and hold base64 text of a CSP blob, and the Csp version
                // string tells Validate which import to use.
                if (publicKeyNode != null)
                    publicKey = publicKeyNode.InnerXml;
                else
                {
                    publicKey = securityNode.SelectSingleNode(string.Format("{0}", PublicKeyCspNodeName)).InnerText;
                    version = "Csp";
                }
                // Signature is required and throws if absent; Stamp is optional, and null skips
                // the stamp check.
                string signature = securityNode.SelectSingleNode(string.Format("{0}", SignatureNodeName)).InnerText;
                var stampNode = securityNode.SelectSingleNode(string.Format("{0}", StampNodeName));
                string stamp = stampNode != null ? stampNode.InnerText : null;
                return Validate(detailsInfo, publicKey, signature, stamp, version);
            }
            catch
            {
            }
            // Reached only when an exception was caught, since every other path returns inside the
            // try.
            return false;
        }

        /// <summary>
        /// Validates the given value, using the specified public key, signature and stamp (optional).
        /// </summary>
        internal static bool Validate(string value, string publicKey, string signature, string stamp)
        {
            // The empty version selects XML key import through FromXmlString.
            return Validate(value, publicKey, signature, stamp, string.Empty);
        }
        /// <summary>
        /// Validates the given value, using the specified public key, signature, stamp (optional) and version.
        /// </summary>
        internal static bool Validate(string value, string publicKey, string signature, string stamp, string version)
        {
            try
            {
                byte[] data;
                bool isValid;
                // DSA is tried first. Only an exception, such as an RSA key that DSA cannot import
                // or bad base64, switches to RSA; a DSA key whose signature simply does not match
                // returns false without trying RSA.
                try
                {
                    var csp = new DSACryptoServiceProvider();
                    if (version == "Csp")
                        csp.ImportCspBlob(Convert.FromBase64String(publicKey));
                    else
                        csp.FromXmlString(publicKey);
                    data = Encoding.UTF8.GetBytes(value);
                    byte[] actualSignature = Convert.FromBase64String(signature);
                    isValid = csp.VerifyData(data, actualSignature);
                }
                catch
                {
                    // RSA verification hashes with SHA-256; any exception here reaches the outer
                    // catch and gives false.
                    var csp = new RSACryptoServiceProvider();
                    if (version == "Csp")
                        csp.ImportCspBlob(Convert.FromBase64String(publicKey));
                    else
                        csp.FromXmlString(publicKey);
                    data = Encoding.UTF8.GetBytes(value);
                    byte[] actualSignature = Convert.FromBase64String(signature);
                    isValid = csp.VerifyData(data, "SHA256", actualSignature);
                }
                // A signature that fails verification falls through to the final false.
                if (isValid)
                    if (stamp != null)
                    {
                        // The stamp is a base64 SHA-1 hash over the key, value and signature
                        // strings wrapped in fixed tags, so it ties all three together.
                        data = Encoding.UTF8.GetBytes(string.Format("<Key>{0}</Key><Value>{1}</Value><Signature>{2}</Signature>", publicKey, value, signature));
                        byte[] hash;
                        try
                        {
                            // SHA1Cng is used if the managed SHA-1 implementation cannot be
                            // created or run, for example under a policy that allows only
                            // FIPS-validated algorithms.
                            SHA1Managed sh = new SHA1Managed();
                            hash = sh.ComputeHash(data);
                        }
                        catch
                        {
                            SHA1Cng sh = new SHA1Cng();
                            hash = sh.ComputeHash(data);
                        }
                        // The stamp must equal the base64 text of the hash exactly, case included.
                        return stamp == Convert.ToBase64String(hash);
                    }
                    else
                        return true;
            }
            catch
            {
            }
            // Any exception from key import, base64 decoding or hashing ends here as false.
            return false;
        }
        #endregion
    }

}
