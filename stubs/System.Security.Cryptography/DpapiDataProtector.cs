// Stand-in for System.Security.Cryptography.DpapiDataProtector of the .NET Framework, which Mono's
// System.Security lacks. Like the original it derives from DataProtector and protects with DPAPI
// (here ProtectedData, machine scope) using the hashed purpose as the entropy, not prepended to
// the data; a blob protected for another purpose fails to unprotect (CryptographicException).
// As there, a null or blank name is refused (ArgumentException).
namespace System.Security.Cryptography
{
    public sealed class DpapiDataProtector : DataProtector
    {
        public DpapiDataProtector(string appName, string primaryPurpose, params string[] specificPurposes)
            : base(appName, primaryPurpose, specificPurposes)
        {
        }

        protected override bool PrependHashedPurposeToPlaintext => false;

        public override bool IsReprotectRequired(byte[] encryptedData) => false;

        protected override byte[] ProviderProtect(byte[] userData) => ProtectedData.Protect(userData, GetHashedPurpose(), DataProtectionScope.LocalMachine);

        protected override byte[] ProviderUnprotect(byte[] encryptedData) => ProtectedData.Unprotect(encryptedData, GetHashedPurpose(), DataProtectionScope.LocalMachine);
    }
}
