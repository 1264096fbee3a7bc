/*
 * Holds three unrelated helpers. MD4Managed computes an MD4 digest by feeding input through a
 * 64-byte circular buffer whose Full event hands each block to HashBlock, which updates four
 * 32-bit chaining words. HashFinal pushes padding and the bit length through the same buffer and
 * returns the chaining words as 16 little-endian bytes. SearchPlanInfoReader sends one HTTP
 * request, keeps the response open, and yields SearchPlanInfo objects one search-plan element at a
 * time; Reset re-sends the request to start over. FieldItemList is a serializable list of strings.
 */
namespace Obnevio.RepositoryAccess {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Xml;
    using System.Xml.Serialization;
    using Obnevio.HttpClient;
    
    internal sealed class MD4Managed : MD4 {
        
        /// <summary>
        /// Count of input bytes since Initialize; HashFinal derives both the padding length and the
        /// encoded bit length from it.
        /// </summary>
        private int totalCountInBytes;
        
        /// <summary>
        /// Scratch array for the 16 little-endian words of the block being hashed, refilled by each
        /// HashBlock call.
        /// </summary>
        private int[] X;
        
        /// <summary>
        /// A to D are the chaining words carried from block to block; after HashFinal they form the
        /// digest.
        /// </summary>
        private int A;
        
        private int B;
        
        private int C;
        
        private int D;
        
        /// <summary>
        /// Collects input until 64 bytes are present, so HashBlock always sees a whole block
        /// however HashCore splits the data.
        /// </summary>
        private CircularBufferStream buffer;
        
        /// <summary>
        /// Resets all state, creating a fresh buffer and reattaching HashBlock, so a previous
        /// partial block or byte count cannot carry into the next hash. The chaining words start
        /// from fixed starting values.
        /// </summary>
        public override void Initialize() {
            this.totalCountInBytes = 0;
            this.X = new int[16];
            this.buffer = new CircularBufferStream(64);
            this.buffer.Full += new Obnevio.RepositoryAccess.CircularBufferStream.ConsumeBuffer(this.HashBlock);
            this.A = 1732584193;
            this.B = -271733879;
            this.C = -1732584194;
            this.D = 271733878;
        }
        
        public override bool CanTransformMultipleBlocks {
            get {
                return true;
            }
        }
        
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }
        
        public override int OutputBlockSize {
            get {
                return 16;
            }
        }
        
        public override int InputBlockSize {
            get {
                return 64;
            }
        }

        /// <summary>
        /// Only buffers the bytes and adds to the count; the chaining words change through the
        /// buffer's Full handler, so a 10-byte call updates nothing until 54 more bytes arrive.
        /// </summary>
        protected override void HashCore(byte[] array, int ibStart, int cbSize) {
            this.buffer.Write(array, ibStart, cbSize);
            this.totalCountInBytes = (this.totalCountInBytes + cbSize);
        }
        
        /// <summary>
        /// Pads to 8 bytes short of a multiple of 64 and then adds the 8-byte bit length, so the
        /// input becomes whole blocks. For 3 bytes: 3 is below 56, giving 53 padding bytes (0x80
        /// then zeros) plus 8, one block of 64. For 60 bytes: 120 - 60 = 60 padding plus 8 gives
        /// 128, two blocks. The chaining words are read straight after the Write, so the buffer
        /// must pass the last block to HashBlock during that call.
        /// </summary>
        protected override byte[] HashFinal() {
            int amountModOf64 = (this.totalCountInBytes % 64);
            int numberOfBytes = (amountModOf64 < 56 ? 56 - amountModOf64 : 120 - amountModOf64);
            byte[] extraBytes = new byte[numberOfBytes + 8];
            extraBytes[0] = 128; // 10000000 in binary
            int position = numberOfBytes;
            // The count is widened to long before the shift, so the bit count keeps its top bits.
            long originalLength = (((long)(this.totalCountInBytes)) << 3);
            // The bit length is stored low byte first: 3 input bytes give 24 bits, stored as 0x18
            // followed by seven zero bytes.
            extraBytes[position++] = ((byte)(originalLength));
            extraBytes[position++] = ((byte)(originalLength >> 8));
            extraBytes[position++] = ((byte)(originalLength >> 16));
            extraBytes[position++] = ((byte)(originalLength >> 24));
            extraBytes[position++] = ((byte)(originalLength >> 32));
            extraBytes[position++] = ((byte)(originalLength >> 40));
            extraBytes[position++] = ((byte)(originalLength >> 48));
            extraBytes[position] = ((byte)(originalLength >> 56));
            this.buffer.Write(extraBytes, 0, extraBytes.Length);
            // Each chaining word is emitted low byte first, A through D, giving the 16 bytes that
            // OutputBlockSize reports.
            byte[] hash = new byte[] {
                    ((byte)(this.A)),
                    ((byte)(this.A >> 8)),
                    ((byte)(this.A >> 16)),
                    ((byte)(this.A >> 24)),
                    ((byte)(this.B)),
                    ((byte)(this.B >> 8)),
                    ((byte)(this.B >> 16)),
                    ((byte)(this.B >> 24)),
                    ((byte)(this.C)),
                    ((byte)(this.C >> 8)),
                    ((byte)(this.C >> 16)),
                    ((byte)(this.C >> 24)),
                    ((byte)(this.D)),
                    ((byte)(this.D >> 8)),
                    ((byte)(this.D >> 16)),
                    ((byte)(this.D >> 24))};
            return hash;
        }
        
        /// <summary>
        /// Processes one 64-byte block: converts it to 16 words, runs three rounds of 16 steps that
        /// mix them into A to D, then adds the values saved at entry. The additions rely on 32-bit
        /// wraparound, so this must not run in a checked context.
        /// </summary>
        private void HashBlock(byte[] array) {
            int aa = this.A;
            int bb = this.B;
            int cc = this.C;
            int dd = this.D;
            int j = 0;
            // convert byte array to word array
            int i = 0;
            while ((i < 16)) {
                // Assembles each word little-endian: bytes 01 02 03 04 become 0x04030201.
                this.X[i] = (((array[j++] & 0xFF) | ((array[j++] & 0xFF) << 8)) 
                            | (((array[j++] & 0xFF) << 16) 
                            | ((array[j++] & 0xFF) << 24)));
                i = (i + 1);
            }
            // Round 1
            this.A = (this.A + (((this.B & this.C) 
                        | (~(this.B) & this.D)) + this.X[0]));
            // Each step adds a bitwise function of the other three words and one message word,
            // then rotates; in round 1 the function uses the first word to select bits from the
            // other two, words are taken in order 0 to 15, and shifts cycle 3, 7, 11, 19.
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A & this.B) 
                        | (~(this.A) & this.C)) + this.X[1]));
            this.D = MD4Managed.CircularlyShift(this.D, 7);
            this.C = (this.C + (((this.D & this.A) 
                        | (~(this.D) & this.B)) + this.X[2]));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C & this.D) 
                        | (~(this.C) & this.A)) + this.X[3]));
            this.B = MD4Managed.CircularlyShift(this.B, 19);
            this.A = (this.A + (((this.B & this.C) 
                        | (~(this.B) & this.D)) + this.X[4]));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A & this.B) 
                        | (~(this.A) & this.C)) + this.X[5]));
            this.D = MD4Managed.CircularlyShift(this.D, 7);
            this.C = (this.C + (((this.D & this.A) 
                        | (~(this.D) & this.B)) + this.X[6]));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C & this.D) 
                        | (~(this.C) & this.A)) + this.X[7]));
            this.B = MD4Managed.CircularlyShift(this.B, 19);
            this.A = (this.A + (((this.B & this.C) 
                        | (~(this.B) & this.D)) + this.X[8]));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A & this.B) 
                        | (~(this.A) & this.C)) + this.X[9]));
            this.D = MD4Managed.CircularlyShift(this.D, 7);
            this.C = (this.C + (((this.D & this.A) 
                        | (~(this.D) & this.B)) + this.X[10]));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C & this.D) 
                        | (~(this.C) & this.A)) + this.X[11]));
            this.B = MD4Managed.CircularlyShift(this.B, 19);
            this.A = (this.A + (((this.B & this.C) 
                        | (~(this.B) & this.D)) + this.X[12]));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A & this.B) 
                        | (~(this.A) & this.C)) + this.X[13]));
            this.D = MD4Managed.CircularlyShift(this.D, 7);
            this.C = (this.C + (((this.D & this.A) 
                        | (~(this.D) & this.B)) + this.X[14]));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C & this.D) 
                        | (~(this.C) & this.A)) + this.X[15]));
            this.B = MD4Managed.CircularlyShift(this.B, 19);
            // Round 2
            this.A = (this.A + ((((this.B & (this.C | this.D)) 
                        | (this.C & this.D)) + this.X[0]) + 1518500249));
            // Round 2 uses a bitwise majority of the other three words plus a fixed round
            // constant, takes message words column by column (0, 4, 8, 12, then 1, 5, 9, 13, and
            // so on), and shifts by 3, 5, 9, 13.
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + ((((this.A & (this.B | this.C)) 
                        | (this.B & this.C)) + this.X[4]) + 1518500249));
            this.D = MD4Managed.CircularlyShift(this.D, 5);
            this.C = (this.C + ((((this.D & (this.A | this.B)) 
                        | (this.A & this.B)) + this.X[8]) + 1518500249));
            this.C = MD4Managed.CircularlyShift(this.C, 9);
            this.B = (this.B + ((((this.C & (this.D | this.A)) 
                        | (this.D & this.A)) + this.X[12]) + 1518500249));
            this.B = MD4Managed.CircularlyShift(this.B, 13);
            this.A = (this.A + ((((this.B & (this.C | this.D)) 
                        | (this.C & this.D)) + this.X[1]) + 1518500249));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + ((((this.A & (this.B | this.C)) 
                        | (this.B & this.C)) + this.X[5]) + 1518500249));
            this.D = MD4Managed.CircularlyShift(this.D, 5);
            this.C = (this.C + ((((this.D & (this.A | this.B)) 
                        | (this.A & this.B)) + this.X[9]) + 1518500249));
            this.C = MD4Managed.CircularlyShift(this.C, 9);
            this.B = (this.B + ((((this.C & (this.D | this.A)) 
                        | (this.D & this.A)) + this.X[13]) + 1518500249));
            this.B = MD4Managed.CircularlyShift(this.B, 13);
            this.A = (this.A + ((((this.B & (this.C | this.D)) 
                        | (this.C & this.D)) + this.X[2]) + 1518500249));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + ((((this.A & (this.B | this.C)) 
                        | (this.B & this.C)) + this.X[6]) + 1518500249));
            this.D = MD4Managed.CircularlyShift(this.D, 5);
            this.C = (this.C + ((((this.D & (this.A | this.B)) 
                        | (this.A & this.B)) + this.X[10]) + 1518500249));
            this.C = MD4Managed.CircularlyShift(this.C, 9);
            this.B = (this.B + ((((this.C & (this.D | this.A)) 
                        | (this.D & this.A)) + this.X[14]) + 1518500249));
            this.B = MD4Managed.CircularlyShift(this.B, 13);
            this.A = (this.A + ((((this.B & (this.C | this.D)) 
                        | (this.C & this.D)) + this.X[3]) + 1518500249));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + ((((this.A & (this.B | this.C)) 
                        | (this.B & this.C)) + this.X[7]) + 1518500249));
            this.D = MD4Managed.CircularlyShift(this.D, 5);
            this.C = (this.C + ((((this.D & (this.A | this.B)) 
                        | (this.A & this.B)) + this.X[11]) + 1518500249));
            this.C = MD4Managed.CircularlyShift(this.C, 9);
            this.B = (this.B + ((((this.C & (this.D | this.A)) 
                        | (this.D & this.A)) + this.X[15]) + 1518500249));
            this.B = MD4Managed.CircularlyShift(this.B, 13);
            // Round 3
            this.A = (this.A + (((this.B ^ this.C) 
                        ^ this.D) + (this.X[0] + 1859775393)));
            // Round 3 uses the XOR of the other three words with its own constant, visits words in
            // the order 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15, and shifts by 3, 9,
            // 11, 15.
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A ^ this.B) 
                        ^ this.C) + (this.X[8] + 1859775393)));
            this.D = MD4Managed.CircularlyShift(this.D, 9);
            this.C = (this.C + (((this.D ^ this.A) 
                        ^ this.B) + (this.X[4] + 1859775393)));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C ^ this.D) 
                        ^ this.A) + (this.X[12] + 1859775393)));
            this.B = MD4Managed.CircularlyShift(this.B, 15);
            this.A = (this.A + (((this.B ^ this.C) 
                        ^ this.D) + (this.X[2] + 1859775393)));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A ^ this.B) 
                        ^ this.C) + (this.X[10] + 1859775393)));
            this.D = MD4Managed.CircularlyShift(this.D, 9);
            this.C = (this.C + (((this.D ^ this.A) 
                        ^ this.B) + (this.X[6] + 1859775393)));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C ^ this.D) 
                        ^ this.A) + (this.X[14] + 1859775393)));
            this.B = MD4Managed.CircularlyShift(this.B, 15);
            this.A = (this.A + (((this.B ^ this.C) 
                        ^ this.D) + (this.X[1] + 1859775393)));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A ^ this.B) 
                        ^ this.C) + (this.X[9] + 1859775393)));
            this.D = MD4Managed.CircularlyShift(this.D, 9);
            this.C = (this.C + (((this.D ^ this.A) 
                        ^ this.B) + (this.X[5] + 1859775393)));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C ^ this.D) 
                        ^ this.A) + (this.X[13] + 1859775393)));
            this.B = MD4Managed.CircularlyShift(this.B, 15);
            this.A = (this.A + (((this.B ^ this.C) 
                        ^ this.D) + (this.X[3] + 1859775393)));
            this.A = MD4Managed.CircularlyShift(this.A, 3);
            this.D = (this.D + (((this.A ^ this.B) 
                        ^ this.C) + (this.X[11] + 1859775393)));
            this.D = MD4Managed.CircularlyShift(this.D, 9);
            this.C = (this.C + (((this.D ^ this.A) 
                        ^ this.B) + (this.X[7] + 1859775393)));
            this.C = MD4Managed.CircularlyShift(this.C, 11);
            this.B = (this.B + (((this.C ^ this.D) 
                        ^ this.A) + (this.X[15] + 1859775393)));
            this.B = MD4Managed.CircularlyShift(this.B, 15);
            // Adding the saved values makes each block build on the state left by the previous one
            // instead of replacing it.
            this.A = (this.A + aa);
            this.B = (this.B + bb);
            this.C = (this.C + cc);
            this.D = (this.D + dd);
        }
        
        /// <summary>
        /// Rotates v left by s bits. The uint cast makes the right shift logical so wrapped bits
        /// are not sign-filled: for v = 0x80000000 and s = 3, v &lt;&lt; 3 is 0 and the unsigned
        /// shift by 29 gives 4, so the result is 4, whereas a signed shift would give 0xFFFFFFFC. s
        /// is only 3 to 19 here.
        /// </summary>
        private static int CircularlyShift(int v, int s) {
            return ((v << s) 
                        | ((int)((uint)(v) >> (32 - s))));
        }
    }
    
    public sealed class SearchPlanInfoReader : ObnevioObjectReader<SearchPlanInfo> {
        
        /// <summary>
        /// Doubles as the open flag: IsClosed becomes true once Close sets this to null.
        /// </summary>
        private Session session;
        
        /// <summary>
        /// Built once and re-sent by every Reset; after construction succeeds it is disposed only
        /// by Close.
        /// </summary>
        private HttpRequest request;
        
        private HttpResponse response;
        
        private XmlReader reader;
        
        public override bool IsClosed {
            get {
                return (this.session == null);
            }
        }
        
        /// <summary>
        /// Builds the request and sends it through Reset, so on return the reader sits on the
        /// search-plans element. If anything throws, done stays false and the finally block closes
        /// whatever reader, response and request were opened before the exception propagates.
        /// </summary>
        internal SearchPlanInfoReader(HttpUrl uri, Session session) {
            this.session = session;
            bool done = false;
            try {
                this.request = session.CreateRequest(uri);
                this.Reset();
                done = true;
            }
            finally {
                if ((done == false)) {
                    if ((this.reader != null)) {
                        this.reader.Close();
                    }
                    if ((this.response != null)) {
                        this.response.Close();
                    }
                    if ((this.request != null)) {
                        this.request.Close();
                    }
                }
            }
        }
        
        /// <summary>
        /// A second call finds IsClosed true and does nothing. Reader, response and request are
        /// closed in that order, and session is cleared last since it marks the reader as open.
        /// </summary>
        public override void Close() {
            if ((this.IsClosed == false)) {
                this.current = null;
                if ((this.reader != null)) {
                    this.reader.Close();
                }
                this.reader = null;
                if ((this.response != null)) {
                    this.response.Close();
                }
                this.response = null;
                this.request.Close();
                this.request = null;
                this.session = null;
            }
        }
        
        /// <summary>
        /// Advances to the next search-plan element after the current position and builds a
        /// SearchPlanInfo from it; when none remains it returns false and current keeps the last
        /// item read.
        /// </summary>
        public override bool Read() {
            if ((this.IsClosed == true)) {
                throw new System.InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if ((this.reader.ReadToFollowing("search-plan", "http://obnevio.com/namespaces/cr/") == false)) {
                return false;
            }
            this.current = new SearchPlanInfo(this.session);
            this.current.FromXml(this.reader);
            return true;
        }
        
        /// <summary>
        /// Discards the previous response and re-sends the same request, so each call costs a round
        /// trip and restarts from the server's current list. On success the reader sits on the
        /// search-plans element and current is null until the next Read. A status other than 200
        /// closes the response and throws the decoded error.
        /// </summary>
        public override void Reset() {
            if ((this.IsClosed == true)) {
                throw new System.InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if ((this.reader != null)) {
                this.reader.Close();
                this.reader = null;
            }
            if ((this.response != null)) {
                this.response.Close();
                this.response = null;
            }
            this.response = this.session.SendRequest(this.request);
            if (((int)(this.response.StatusCode) != 200)) {
                // DecodeError reads the response before it is closed.
                System.Exception error = ProtocolUtil.DecodeError(this.response);
                this.response.Close();
                this.response = null;
                throw error;
            }
            this.reader = XmlUtil.GetStdReader(this.response.GetResponseStream());
            if ((this.reader.ReadToFollowing("search-plans", "http://obnevio.com/namespaces/cr/") == false)) {
                throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
            }
            this.current = null;
        }
    }
    
    /// <summary>
    /// The copy constructor treats a null collection as empty instead of throwing, and keeps
    /// duplicates in their original order.
    /// </summary>
    [Serializable]
    public sealed class FieldItemList : List<string> {
        
        public FieldItemList() {
        }
        
        public FieldItemList(IEnumerable<string> collection) {
            if ((collection != null)) {
                foreach (string name in collection) {
                    this.Add(name);
                }
            }
        }
    }
}
