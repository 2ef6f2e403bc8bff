using System.Security.Cryptography;

namespace Valnovan
{
    /// <summary>
    /// Protects and unprotects the secrets stored in the registry, such as the secret key.
    /// </summary>
    public interface IValnovanSecretProtection
    {
        /// <summary>
        /// Protects plain bytes.
        /// </summary>
        byte[] Protect(byte[] data);

        /// <summary>
        /// Recovers the plain bytes; throws CryptographicException when the data was not protected by this machine.
        /// </summary>
        byte[] Unprotect(byte[] data);
    }

    /// <summary>
    /// Secret protection by the machine's data protection API, so that any account on this machine can read the secret.
    /// </summary>
    public class ValnovanSecretProtection : IValnovanSecretProtection
    {
        private static readonly byte[] AdditionalEntropy = System.Text.Encoding.Unicode.GetBytes("Valnovan Security");

        /// <summary>
        /// Protects plain bytes with the machine's key.
        /// </summary>
        public byte[] Protect(byte[] data)
        {
            return ProtectedData.Protect(data, AdditionalEntropy, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Recovers the plain bytes with the machine's key.
        /// </summary>
        public byte[] Unprotect(byte[] data)
        {
            return ProtectedData.Unprotect(data, AdditionalEntropy, DataProtectionScope.LocalMachine);
        }
    }
}
