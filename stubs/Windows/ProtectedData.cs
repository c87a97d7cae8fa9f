// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on Windows.
// There is no machine key here, so Unprotect hands back the bytes it is given: a password in
// appsettings.json is then the Base64 of its text, where on Windows it is a DPAPI blob.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            return encryptedData;
        }
    }
}
