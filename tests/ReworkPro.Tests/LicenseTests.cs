/*
 * Checks that LicenseValidator.verifySignature rejects a SHA-1, PKCS#1 signature made with an RSA
 * key generated just for this test.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ReworkPro.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void SignatureFromAnotherKeyIsRejected()
        {
            string data = "1001|x|Test Bench|x|2026-12-14";
            using var rsa = RSA.Create(1024);
            string signature = Convert.ToBase64String(
                rsa.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

            Assert.False(LicenseValidator.verifySignature(data, signature));
        }
    }
}
