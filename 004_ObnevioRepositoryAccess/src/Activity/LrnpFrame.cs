using System;
using System.Text;
using System.Globalization;
using System.IO;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Encapsulates an LRNP frame.
    /// </summary>
    internal sealed class LrnpFrame
    {
        /// <summary>
        /// Gets the Type.
        /// </summary>
        public MessageType Type { get; private set; }
        /// <summary>
        /// Gets the Payload.
        /// </summary>
        public byte[] Payload { get { return payload; } }
        /// <summary>
        /// Gets the Sequence number.
        /// </summary>
        public uint SequenceNumber { get; set; }
        /// <summary>
        /// Gets the Channel number.
        /// </summary>
        public int ChannelNumber { get; private set; }
        /// <summary>
        /// Gets the Message number.
        /// </summary>
        public int MessageNumber { get; private set; }
        /// <summary>
        /// Gets if this is intermediate.
        /// </summary>
        public bool IsIntermediate { get; private set; }
        /// <summary>
        /// Gets the Payload size.
        /// </summary>
        public int PayloadSize { get; private set; }

        /// <summary>
        /// Holds the outgoing text used by ToByteArray. The payload field is filled only by
        /// FromConnection.
        /// </summary>
        private string sndPayload;
        private byte[] payload;

        /// <summary>
        /// Initializes a new instance of the <see cref="LrnpFrame"/> class.
        /// </summary>
        private LrnpFrame()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LrnpFrame" /> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="channelno">The channelno.</param>
        /// <param name="messageno">The messageno.</param>
        /// <param name="sequenceno">The sequenceno.</param>
        /// <param name="isIntermediate">if set to <c>true</c> [is intermediate].</param>
        /// <param name="payload">The payload.</param>
        public LrnpFrame(MessageType type, int channelno, int messageno, uint sequenceno, bool isIntermediate, string payload)
        {
            Type = type;
            ChannelNumber = channelno;
            MessageNumber = messageno;
            SequenceNumber = sequenceno;
            IsIntermediate = isIntermediate;
            sndPayload = payload;
        }

        /// <summary>
        /// Reads a frame from a connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static bool FromConnection(LrnpConnection connection, out LrnpFrame f)
        {
            f = null;
            char c = '\0';
            string typeHeader = "";
            int i;
            for (i = 0; i < 3; i++)
            {
                if (!connection.GetNextChar(ref c))
                    return false;
                typeHeader += c;
            }
            LrnpFrame frame = new LrnpFrame();
            frame.Type = DecodeMessageType(typeHeader);
            if (frame.Type == MessageType.UNKNOWN)
                return false;
            if (!connection.GetNextChar(ref c) || c != ' ')
                return false;
            int channel = 0;
            if (!connection.GetNextUnsigned(ref channel))
                return false;
            frame.ChannelNumber = channel;
            if (!connection.GetNextChar(ref c) || c != ' ')
                return false;
            int message = 0;
            if (!connection.GetNextUnsigned(ref message))
                return false;
            frame.MessageNumber = message;
            if (!connection.GetNextChar(ref c) || c != ' ')
                return false;
            // Only "." is accepted here, so an incoming intermediate frame ("*") is rejected and
            // IsIntermediate always stays false on read.
            if (!connection.GetNextChar(ref c) || c != '.')
                return false;
            if (!connection.GetNextChar(ref c) || c != ' ')
                return false;
            int sequence = 0;
            if (!connection.GetNextUnsigned(ref sequence))
                return false;
            frame.SequenceNumber = (uint)sequence;
            if (!connection.GetNextChar(ref c) || c != ' ')
                return false;
            int size = 0;
            if (!connection.GetNextUnsigned(ref size))
                return false;
            frame.PayloadSize = size;
            if (!connection.GetNextChar(ref c) || c != '\r')
                return false;
            if (!connection.GetNextChar(ref c) || c != '\n')
                return false;
            using (MemoryStream payloadStream = new MemoryStream())
            {
                for (i = 0; i < frame.PayloadSize; i++)
                {
                    if (!connection.GetNextChar(ref c))
                        return false;
                    // Each character is cast to a byte, keeping only its low 8 bits.
                    payloadStream.WriteByte((byte)c);
                }
                frame.payload = payloadStream.ToArray();
            }
            if (!connection.GetNextChar(ref c) || c != 'E')
                return false;
            if (!connection.GetNextChar(ref c) || c != 'N')
                return false;
            if (!connection.GetNextChar(ref c) || c != 'D')
                return false;
            if (!connection.GetNextChar(ref c) || c != '\r')
                return false;
            if (!connection.GetNextChar(ref c) || c != '\n')
                return false;
            f = frame;
            return true;
        }

        /// <summary>
        /// Converts the current instance to a byte array.
        /// </summary>
        /// <returns></returns>
        public byte[] ToByteArray()
        {
            // The size field is the ASCII byte count, one byte per character. Non-ASCII characters
            // are sent as '?'.
            return System.Text.Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5}\r\n{6}END\r\n",
                MessageTypeToString(Type),
                ChannelNumber,
                MessageNumber,
                IsIntermediate ? "*" : ".",
                SequenceNumber,
                System.Text.Encoding.ASCII.GetByteCount(sndPayload), sndPayload));
        }

        //
        // Helper methods
        //

        /// <summary>
        /// Converts a header string to the LrnpMessageType enum.
        /// </summary>
        /// <param name="header">header</param>
        /// <returns>LrnpMessageType</returns>
        private static MessageType DecodeMessageType(string header)
        {
            if (header == "HLO")
                return MessageType.HLO;
            else if (header == "MSG")
                return MessageType.MSG;
            else if (header == "RPY")
                return MessageType.RPY;
            else if (header == "ERR")
                return MessageType.ERR;
            else
                return MessageType.UNKNOWN;
        }

        /// <summary>
        /// Converts the LrnpMessageType enum to a string header.
        /// </summary>
        /// <param name="type">type</param>
        /// <returns>String</returns>
        private static string MessageTypeToString(MessageType type)
        {
            switch (type)
            {
                case MessageType.HLO:
                    return "HLO";
                case MessageType.MSG:
                    return "MSG";
                case MessageType.ERR:
                    return "ERR";
                case MessageType.RPY:
                    return "RPY";
            }
            // Returns null for UNKNOWN, which puts an empty type field into the header.
            return null;
        }
    }
}
