/*
 * Settings for signature verification: time, revocation mode, flags, and an extra certificate
 * collection created once that callers fill through ExtraStore. HasFlag needs every bit of the
 * given flag to be set.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Obnevio.RepositoryAccess
{
    public sealed class SignatureVerificationOptions
    {
        private X509Certificate2Collection extraStore = new X509Certificate2Collection();

        public DateTime VerificationTime { get; set; }

        public X509Certificate2Collection ExtraStore => extraStore;

        public X509RevocationCheckMode RevocationCheckMode { get; set; }

        public SignatureVerificationFlags VerificationFlags { get; set; }

        internal bool HasFlag(SignatureVerificationFlags flag)
        {
            return (VerificationFlags & flag) == flag;
        }
    }
}
