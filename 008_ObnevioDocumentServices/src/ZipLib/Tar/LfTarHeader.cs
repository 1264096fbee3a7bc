using System;
using System.Globalization;
using System.Text;

namespace Obnevio.DocumentServices.ZipLib.Tar
{
    /// <summary>
    /// The header of one tar entry, written as a 512-byte POSIX ustar header block.
    /// </summary>
    internal class LfTarHeader
    {
        /// <summary>
        /// Headers and contents are stored in blocks of this size; contents are padded with
        /// zeros to a whole block.
        /// </summary>
        public const int BlockSize = 512;

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string Name { get; set; }
        public int Mode { get; set; }
        public int UserId { get; set; }
        public int GroupId { get; set; }
        public long Size { get; set; }
        public DateTime ModTime { get; set; }
        public byte TypeFlag { get; set; }
        public string LinkName { get; set; }
        public string UserName { get; set; }
        public string GroupName { get; set; }
        public int DevMajor { get; set; }
        public int DevMinor { get; set; }

        /// <summary>
        /// Writes the header into the first BlockSize bytes of buffer. A name longer than 100
        /// bytes is split at a '/' into the prefix field (155 bytes) and the name field.
        /// </summary>
        public void WriteHeader(byte[] buffer)
        {
            Array.Clear(buffer, 0, BlockSize);

            byte[] name = Encoding.UTF8.GetBytes(Name ?? string.Empty);
            int split = 0;
            if (name.Length > 100)
            {
                split = Array.LastIndexOf(name, (byte)'/', Math.Min(name.Length - 1, 155));
                if (split <= 0 || name.Length - split - 1 > 100)
                {
                    throw new ArgumentException("The entry name is too long for a tar header: " + Name);
                }
                Array.Copy(name, 0, buffer, 345, split);
                split++;
            }
            Array.Copy(name, split, buffer, 0, name.Length - split);

            WriteOctal(buffer, 100, 8, Mode);
            WriteOctal(buffer, 108, 8, UserId);
            WriteOctal(buffer, 116, 8, GroupId);
            WriteOctal(buffer, 124, 12, Size);
            WriteOctal(buffer, 136, 12, (long)(ModTime.ToUniversalTime() - UnixEpoch).TotalSeconds);
            buffer[156] = TypeFlag;
            WriteString(buffer, 157, 100, LinkName);
            WriteString(buffer, 257, 6, "ustar");
            buffer[263] = (byte)'0';
            buffer[264] = (byte)'0';
            WriteString(buffer, 265, 32, UserName);
            WriteString(buffer, 297, 32, GroupName);
            WriteOctal(buffer, 329, 8, DevMajor);
            WriteOctal(buffer, 337, 8, DevMinor);

            // The checksum is the sum of all header bytes, counting its own field as spaces; it is
            // written as six octal digits, a NUL and a space.
            for (int i = 148; i < 156; i++)
            {
                buffer[i] = (byte)' ';
            }
            int checksum = 0;
            for (int i = 0; i < BlockSize; i++)
            {
                checksum += buffer[i];
            }
            WriteOctal(buffer, 148, 7, checksum);
            buffer[155] = (byte)' ';
        }

        /// <summary>
        /// Writes value as zero-padded octal digits filling the field but its last byte, which
        /// stays NUL.
        /// </summary>
        private static void WriteOctal(byte[] buffer, int offset, int length, long value)
        {
            string digits = Convert.ToString(value, 8).PadLeft(length - 1, '0');
            Encoding.ASCII.GetBytes(digits, 0, length - 1, buffer, offset);
            buffer[offset + length - 1] = 0;
        }

        private static void WriteString(byte[] buffer, int offset, int length, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            Array.Copy(bytes, 0, buffer, offset, Math.Min(bytes.Length, length));
        }
    }
}
