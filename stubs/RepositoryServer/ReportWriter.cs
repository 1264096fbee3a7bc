// Stand-in for the server's binary report format, the one 004's ReportReader turns back into
// XML: a signature, the format version and code page, then records that define namespaces and
// names and open elements, add attributes and close elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class ReportWriter
    {
        private const int Signature = 0x02A9515B;
        private const ushort Version = 3;
        private const byte Delimiter = 0xCE;
        private const byte NameSpaceDefine = 2;
        private const byte ElementDefine = 3;
        private const byte ElementBegin = 4;
        private const byte AttributeAdd = 5;
        private const byte ElementEnd = 6;
        private const byte StringType = 5;

        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;
        private readonly Dictionary<string, byte> namespaces = new Dictionary<string, byte>();
        private readonly Dictionary<string, byte> names = new Dictionary<string, byte>();

        public ReportWriter()
        {
            writer = new BinaryWriter(buffer);
            writer.Write(Signature);
            writer.Write(Version);
            writer.Write((ushort)Encoding.UTF8.CodePage);
        }

        public void StartElement(string name, string ns)
        {
            byte index = Name(name, ns);
            writer.Write(Delimiter);
            writer.Write(ElementBegin);
            writer.Write(index);
        }

        /// <summary>
        /// Adds an attribute (no namespace) to the element just started; values go as text.
        /// </summary>
        public void Attribute(string name, string value)
        {
            byte index = Name(name, Protocol.CrNamespace);
            writer.Write(Delimiter);
            writer.Write(AttributeAdd);
            writer.Write(index);
            writer.Write(StringType);
            WriteString(value ?? "");
        }

        public void EndElement()
        {
            writer.Write(Delimiter);
            writer.Write(ElementEnd);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return buffer.ToArray();
        }

        /// <summary>
        /// The index of a name, defining it (and its namespace) on first use.
        /// </summary>
        private byte Name(string name, string ns)
        {
            byte space;
            if (!namespaces.TryGetValue(ns, out space))
            {
                space = (byte)(namespaces.Count + 1);
                namespaces[ns] = space;
                writer.Write(Delimiter);
                writer.Write(NameSpaceDefine);
                writer.Write(space);
                WriteString(ns);
            }
            string key = ns + " " + name;
            byte index;
            if (!names.TryGetValue(key, out index))
            {
                index = (byte)(names.Count + 1);
                names[key] = index;
                writer.Write(Delimiter);
                writer.Write(ElementDefine);
                writer.Write(space);
                writer.Write(index);
                WriteString(name);
            }
            return index;
        }

        /// <summary>
        /// A string of format version 3: an inline (not cached) mark, the byte length, the bytes.
        /// </summary>
        private void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write((byte)0);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
    }
}
