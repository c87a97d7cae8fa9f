using System.Security.Cryptography;
using System.Text;

namespace WorkerServiceACM_V5
{
    public static class LicenseValidator
    {
        // A licence holds only for the device that its data names, and only when its signature
        // (RSA, SHA-256, PKCS#1) verifies with the public key (Base64 SubjectPublicKeyInfo).
        // Malformed Base64 or key data throws.
        public static bool ValidateLicense(string licenseData, string licenseSignature, string publicKey, string deviceId)
        {
            if (!licenseData.Contains(deviceId))
            {
                return false;
            }

            byte[] signatureBytes = Convert.FromBase64String(licenseSignature);
            byte[] publicKeyBytes = Convert.FromBase64String(publicKey);

            using (RSA rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(licenseData), signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
