namespace Obnevio.RepositoryAccess {
    /// <summary>
    /// An MD2 hash (RFC 1319) built, like MD4Managed, on a circular buffer that hands each full
    /// 16-byte block to HashBlock.
    /// </summary>
    internal sealed class MD2Managed : MD2 {

        /// <summary>
        /// The substitution table of RFC 1319, a permutation of 0 to 255 built from the digits of pi.
        /// </summary>
        private static readonly byte[] PI_SUBST = new byte[] {
            41, 46, 67, 201, 162, 216, 124, 1, 61, 54, 84, 161, 236, 240, 6, 19,
            98, 167, 5, 243, 192, 199, 115, 140, 152, 147, 43, 217, 188, 76, 130, 202,
            30, 155, 87, 60, 253, 212, 224, 22, 103, 66, 111, 24, 138, 23, 229, 18,
            190, 78, 196, 214, 218, 158, 222, 73, 160, 251, 245, 142, 187, 47, 238, 122,
            169, 104, 121, 145, 21, 178, 7, 63, 148, 194, 16, 137, 11, 34, 95, 33,
            128, 127, 93, 154, 90, 144, 50, 39, 53, 62, 204, 231, 191, 247, 151, 3,
            255, 25, 48, 179, 72, 165, 181, 209, 215, 94, 146, 42, 172, 86, 170, 198,
            79, 184, 56, 210, 150, 164, 125, 182, 118, 252, 107, 226, 156, 116, 4, 241,
            69, 157, 112, 89, 100, 113, 135, 32, 134, 91, 207, 101, 230, 45, 168, 2,
            27, 96, 37, 173, 174, 176, 185, 246, 28, 70, 97, 105, 52, 64, 126, 15,
            85, 71, 163, 35, 221, 81, 175, 58, 195, 92, 249, 206, 186, 197, 234, 38,
            44, 83, 13, 110, 133, 40, 132, 9, 211, 223, 205, 244, 65, 129, 77, 82,
            106, 220, 55, 200, 108, 193, 171, 250, 36, 225, 123, 8, 12, 189, 177, 74,
            120, 136, 149, 139, 227, 99, 232, 109, 233, 203, 213, 254, 59, 0, 29, 57,
            242, 239, 183, 14, 102, 88, 208, 228, 166, 119, 114, 248, 235, 117, 75, 10,
            49, 68, 80, 180, 143, 237, 31, 26, 219, 153, 141, 51, 159, 17, 131, 20};

        private int totalCountInBytes;

        /// <summary>
        /// The 48-byte state; its first 16 bytes are the digest.
        /// </summary>
        private byte[] X;

        /// <summary>
        /// The running checksum that is hashed as a last block.
        /// </summary>
        private byte[] checksum;

        private byte lastChecksumByte;

        private CircularBufferStream buffer;

        public override void Initialize() {
            this.totalCountInBytes = 0;
            this.X = new byte[48];
            this.checksum = new byte[16];
            this.lastChecksumByte = 0;
            this.buffer = new CircularBufferStream(16);
            this.buffer.Full += new Obnevio.RepositoryAccess.CircularBufferStream.ConsumeBuffer(this.HashBlock);
        }

        public override int OutputBlockSize {
            get {
                return 16;
            }
        }

        public override int InputBlockSize {
            get {
                return 16;
            }
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize) {
            this.buffer.Write(array, ibStart, cbSize);
            this.totalCountInBytes = (this.totalCountInBytes + cbSize);
        }

        protected override byte[] HashFinal() {
            // Padding of n bytes of value n fills the last block; a full block adds 16 bytes of 16.
            int padLength = 16 - (this.totalCountInBytes % 16);
            byte[] padding = new byte[padLength];
            for (int i = 0; i < padLength; i++) {
                padding[i] = (byte)padLength;
            }
            this.buffer.Write(padding, 0, padLength);
            // The checksum is hashed as one more block; it is copied because HashBlock updates it.
            this.buffer.Write((byte[])this.checksum.Clone(), 0, 16);
            byte[] hash = new byte[16];
            System.Array.Copy(this.X, hash, 16);
            return hash;
        }

        private void HashBlock(byte[] block) {
            // The checksum is updated from each message block, padding included.
            for (int j = 0; j < 16; j++) {
                this.checksum[j] ^= PI_SUBST[block[j] ^ this.lastChecksumByte];
                this.lastChecksumByte = this.checksum[j];
            }
            for (int j = 0; j < 16; j++) {
                this.X[16 + j] = block[j];
                this.X[32 + j] = (byte)(this.X[16 + j] ^ this.X[j]);
            }
            int t = 0;
            for (int j = 0; j < 18; j++) {
                for (int k = 0; k < 48; k++) {
                    this.X[k] ^= PI_SUBST[t];
                    t = this.X[k];
                }
                t = (t + j) & 0xFF;
            }
        }
    }
}
