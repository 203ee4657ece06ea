/*
 * Decides whether an executable needs a license and whether it has a valid one. IsLicenseRequired
 * compares the lowercased file name against settings supplied through SetLicenseSettings.
 * IsLicenseTrusted reads the first *.vslic file in the executable's folder and verifies it as a
 * JWT with an embedded public key using jose-jwt. It then deserializes the verified payload into
 * ClientLicense and returns the allowed add-ins. Every failure is logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jose;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.Utilities.CVHelper.VantageLicense
{
    public static class ClientLicenseValidator
    {
        private const string Jwk =
            "{ 'kty': 'EC', 'crv': 'P-384', 'x': 'HESq805e5NBVK5_z2KIJO55gxg97Q1VmtV-5n2lbITDoKpnbA_6PBGLMcovMbUXo', 'y': '91LnX1lmTA6_Z65m2GXgVmOjUzmkNmAAsvasIFFI2BcfYAilYZ_p0CS5ARs4dAv8'}";

        /// <summary>
        /// The key JSON is parsed once, when the type is initialized, and reused for every
        /// verification.
        /// </summary>
        private static readonly Jose.Jwk PublicKey = Jose.Jwk.FromJson(Jwk);

        /// <summary>
        /// Stays null until SetLicenseSettings is called; while null, no application is treated as
        /// needing a license.
        /// </summary>
        private static ClientLicenseSetting _licenseSetting = null;
        
        public static void SetLicenseSettings(ClientLicenseSetting licenseSetting)
        {
            _licenseSetting = licenseSetting;
        }
        
        public static bool IsLicenseRequired(string fullPath)
        {
            // Only the file name counts, e.g. "C:\Apps\Tool.EXE" becomes "tool.exe".
            string moduleName  = Path.GetFileName(fullPath).ToLowerInvariant();
            return _licenseSetting?.LicenseRequiredApps?.Contains(moduleName) ?? false;
        }

        public static bool IsLicenseTrusted(string fullPath, out HashSet<string> allowedAddins)
        {
            allowedAddins = null;
            try
            {
                if (!ValidateLicense(fullPath, out var payload))
                {
                    return false;
                }

                var clientLicense = Serialization<ClientLicense>.FromJson(payload);
                // Returns true even when the payload has no license or addins entry; allowedAddins
                // is then null.
                allowedAddins = clientLicense.License?.Addins;

                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Unsigned process! {e.Message}");
            }

            return false;
        }

        private static bool ValidateLicense(string fullPath, out string validatedPayload)
        {
            validatedPayload = null;

            try
            {
                string licenseToken = null;
                // Null for a root path such as "C:\", which leaves nothing to search.
                string directoryName = Path.GetDirectoryName(fullPath);

                if (directoryName == null)
                {
                    return false;
                }

                // Only the executable's own folder is searched; if several license files exist,
                // whichever Directory.GetFiles lists first is used.
                var licenseFile = Directory.GetFiles(directoryName, "*.vslic", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault();

                if (licenseFile != null)
                {
                    licenseToken = File.ReadAllText(licenseFile).Trim();
                }

                // A missing or whitespace-only license file returns false without an exception.
                if (!string.IsNullOrEmpty(licenseToken))
                {
                    // Verify throws when the signature does not match the public key; the catch
                    // below logs this and returns false.
                    validatedPayload = Jose.JWT.Verify(licenseToken, PublicKey);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Unsigned process! {e.Message}");
            }

            return false;
        }
    }
}
