// Stand-in for System.Security.Cryptography.DpapiDataProtector of the .NET Framework, which Mono's
// System.Security lacks. Like the original it derives from DataProtector and protects with DPAPI
// (here ProtectedData, machine scope) using the hashed purpose as the entropy, not prepended to
// the data; a blob protected for another purpose fails to unprotect (CryptographicException).
using System.Linq;

namespace System.Security.Cryptography
{
    public sealed class DpapiDataProtector : DataProtector
    {
        public DpapiDataProtector(string appName, string primaryPurpose, params string[] specificPurposes)
            : base(Escape(appName), Escape(primaryPurpose), specificPurposes?.Select(Escape).ToArray())
        {
        }

        protected override bool PrependHashedPurposeToPlaintext => false;

        public override bool IsReprotectRequired(byte[] encryptedData) => false;

        protected override byte[] ProviderProtect(byte[] userData) => ProtectedData.Protect(userData, GetHashedPurpose(), DataProtectionScope.LocalMachine);

        protected override byte[] ProviderUnprotect(byte[] encryptedData) => ProtectedData.Unprotect(encryptedData, GetHashedPurpose(), DataProtectionScope.LocalMachine);

        /// <summary>
        /// The base class rejects null and blank names, which the callers can pass (ids not in
        /// the registry yet). Those map to names starting with '\0' that no ordinary name has:
        /// null to "\0", a blank or '\0'-led name to "\0\0" + name, so distinct names stay
        /// distinct purposes.
        /// </summary>
        private static string Escape(string name)
        {
            if (name == null)
            {
                return "\0";
            }
            return string.IsNullOrWhiteSpace(name) || name[0] == '\0' ? "\0\0" + name : name;
        }
    }
}
