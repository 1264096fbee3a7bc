namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Security.Cryptography;

    /// <summary>
    /// Implement the derive bytes(keys) with SHA256 hash function for AES encryption/decryption. 
    /// </summary>
    internal class AESPasswordDeriveBytes : DeriveBytes
    {
        private byte[] pwd;
        private byte[] salt;

        /// <summary>
        /// Initializes a new instance of the AESPasswordDeriveBytes class.
        /// </summary>
        /// <param name="password">The password must not be empty/// </param>
        /// <param name="salt">The input salt, can be null/// </param>
        public AESPasswordDeriveBytes(byte[] password, byte[] salt)
        {
            this.pwd = password;
            this.salt = salt;
        }

        /// <summary>
        /// Create the derive bytes with given hash algorithm and length the size of derived key.
        /// </summary>
        /// <param name="alghashId">The id of hash algorithm to use.</param>
        /// <param name="keySize">The derived key size.</param>
        /// <returns>The derived key with given size in byte array.</returns>
        public byte[] CryptDeriveKey(int alghashId, int keySize)
        {
            // The password bytes come first, then the salt, in one buffer that is hashed once. A
            // null password or salt adds nothing, so with both null the hash is taken over zero
            // bytes.
            MemoryStream totalBytes = new MemoryStream();

            // Follow the .net framework approach to concat bytes
            if (this.pwd != null)
            {
                totalBytes.Write(this.pwd, 0, this.pwd.Length);
            }

            if (this.salt != null)
            {
                totalBytes.Write(this.salt, 0, this.salt.Length);
            }

            // Reset back to the beginning.
            totalBytes.Seek(0, SeekOrigin.Begin);

            byte[] hBytes = null;

            using (HashHelper helper = new HashHelper())
            {
                helper.Initialize(alghashId);
                hBytes = helper.HashStream(totalBytes);

                byte[] result = new byte[keySize];
                // Both pads are fixed at 64 bytes, so the loop below fails with an index error for
                // any hash longer than 64 bytes. With a 32-byte hash, only the first 32 bytes of
                // each pad are XORed and the other 32 keep 0x36 or 0x5c.
                byte[] innerPad = GetArrayWithValue(0x36, 64);
                byte[] outerPad = GetArrayWithValue(0x5c, 64);
                int i;

                for (i = 0; i < hBytes.Length; i++)
                {
                    innerPad[i] = (byte)(innerPad[i] ^ hBytes[i]);
                    outerPad[i] = (byte)(outerPad[i] ^ hBytes[i]);
                }

                // The helper is re-initialized before each hash so each one starts from a fresh
                // state.
                helper.Initialize(alghashId);
                totalBytes = new MemoryStream(innerPad);
                byte[] innerHash = helper.HashStream(totalBytes);

                helper.Initialize(alghashId);
                totalBytes = new MemoryStream(outerPad);
                byte[] outerHash = helper.HashStream(totalBytes);

                // The key is the inner hash followed by the outer hash, cut to keySize. With a
                // 32-byte hash: keySize 16 takes 16 inner bytes, keySize 48 takes 32 inner and 16
                // outer bytes, and keySize 80 leaves the last 16 bytes zero.
                Array.Copy(innerHash, result, Math.Min(innerHash.Length, result.Length));

                if (innerHash.Length < result.Length)
                {
                    Array.Copy(
                        outerHash, 
                        0, 
                        result, 
                        innerHash.Length, 
                        Math.Min(result.Length - innerHash.Length, outerHash.Length));
                }

                return result;
            }
        }

        /// <summary>
        /// Not Supported in this implementation.
        /// </summary>
        /// <param name="cb">Ignored</param>
        /// <returns>Ignored</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Not supported")]
        public override byte[] GetBytes(int cb)
        {
            // Keys are only produced by CryptDeriveKey. The DeriveBytes stream methods always
            // throw.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported in this implementation.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Not supported")]
        public override void Reset()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Create a array with all its member with specified value.
        /// </summary>
        /// <param name="b">The byte value of all elements in the array.</param>
        /// <param name="size">The size of the array.</param>
        /// <returns>The array with all members initialized.</returns>
        private static byte[] GetArrayWithValue(byte b, int size)
        {
            byte[] res = new byte[size];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = b;
            }

            return res;
        }

    }
}
