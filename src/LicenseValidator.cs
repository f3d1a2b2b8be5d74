/*
 * Checks a license signature against an RSA public key embedded as a Base64 CSP blob. The ASCII
 * bytes of the key data are hashed with SHA-1, the Base64 signature is checked against that hash,
 * and the result is returned.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ReworkPro
{
    class LicenseValidator
    {
        private static string publicKey =
            "BgIAAACkAABSU0ExAAQAAAEAAQBD9UAgikCdtTnMa1W/XurSTDe1AC1TGGvzbvbW5cmp/+3T5KEbmEeDcXP4txrMG/WA4gdlVDnlr23GHXe8PuMdR6PHtIBWuFM5sSvGoqCir/yKRlouKshkrXNd9/N8VbXX9s2fQle+sLQneroRG1GlP1CQWyX2z5lhvFPMZeV2vQ==";

        /// <summary>
        /// Malformed Base64 in the signature makes Convert.FromBase64String throw instead of
        /// returning false, so callers must be ready for a FormatException.
        /// </summary>
        public static bool verifySignature(string keyData, string signature)
        {
            var csp = new RSACryptoServiceProvider();
            csp.ImportCspBlob(Convert.FromBase64String(publicKey));
            var sha1 = new SHA1Managed();
            var parameters = csp.ExportParameters(false);
            csp.ImportParameters(parameters);
            
            // Verify the signature
            bool isVerified = csp.VerifyData(Encoding.ASCII.GetBytes(keyData),
                CryptoConfig.MapNameToOID("SHA1")!,
                Convert.FromBase64String(signature));

            // Hash the data
            byte[] hashbytes = sha1.ComputeHash(Encoding.ASCII.GetBytes(keyData));

            // Verify the hash
            bool isHashVerified = csp.VerifyHash(hashbytes,
                CryptoConfig.MapNameToOID("SHA1")!,
                Convert.FromBase64String(signature));

            return isHashVerified;
        }
    }
}
