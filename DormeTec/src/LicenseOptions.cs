/*
 * Fixed settings for the licensing client: server and web addresses, product code, key prefix, the
 * key id and public key that LicenseToken uses to check signatures, timing constants, and the
 * paths of the token, state and key files under Const.LicenseDir.
 */
using System;
using System.IO;

namespace DormeTec
{
    static class LicenseOptions
    {
        public const string ApiBaseUrl = "https://licensing.vendor.example/api/v1";
        public const string ProductCode = "print-to-pdf";
        public const string KeyPrefix = "PPDF";
        /// <summary>
        /// LicenseToken accepts only tokens whose kid equals KnownKid, and it checks their Ed25519
        /// signatures against this base64url-encoded key.
        /// </summary>
        public const string PublicKeyBase64Url = "qvPtOJri2_5EU_K03HR3dCC0oshkmu4snpDoxo-qL5w";
        public const string KnownKid = "r1";
        public const string AccountUrl = "https://licensing.vendor.example/account";
        public const string BuyUrl = "https://shop.vendor.example/p/print-to-pdf";
        public const int HttpTimeout = 8000;
        public const int RefreshAheadDays = 2;
        public const int ClockSkewDays = 2;
        public const int TrialBarDays = 2;

        public static string TokenFile { get { return Path.Combine(Const.LicenseDir, "license.dat"); } }
        public static string StateFile { get { return Path.Combine(Const.LicenseDir, "license.state"); } }
        public static string KeyFile { get { return Path.Combine(Const.LicenseDir, "license.key"); } }

        public static string AppVersion
        {
            get
            {
                Version v = typeof(LicenseOptions).Assembly.GetName().Version;
                // Version.Build is -1 when the assembly version has no build part, so it is
                // clamped to 0; version 2.3, for example, gives "2.3.0".
                return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
            }
        }
    }
}
