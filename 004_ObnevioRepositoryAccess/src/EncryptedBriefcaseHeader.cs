using System;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Customized header for Briefcase encrypting.
	/// </summary>
	public class EncryptedBriefcaseHeader
	{
		   /// <summary>
	        /// This constant is used to check whether the file is a valid Briefcase file.
	        /// </summary>
		internal const Int32 MAGIC_NUMBER = 1111903326;

		 /// <summary>
	        /// Needs to equal 28 when stored on disk.
	        /// </summary>
	        public const Int32 HEADER_SIZE = sizeof(Int32) + sizeof(Int16) + sizeof(Int16) + 16 + sizeof(Int32);

		/// <summary>
	        /// Used to check whether the file is a valid Briefcase file.
	        /// </summary>
	        public Int32 MagicNumber { get; internal set; }

		/// <summary>
	        /// Major Version of BILT that the Briefcase was created with.
	        /// </summary>
	        public Int16 VersionMajor { get; internal set; }

		/// <summary>
	        /// Minor Version of BILT that the Briefcase was created with.
	        /// </summary>
	        public Int16 VersionMinor { get; internal set; }

		/// <summary>
	        /// The Initialization Vector used when encrypting the XML.
	        /// </summary>
	        public Byte[] IV { get; internal set; }

		/// <summary>
	        /// Actual (non-encrypted) length of the XML.
	        /// </summary>
	        public Int32 XmlLength { get; internal set; }

		/// <summary>
	        /// Inteprets the given data as a header and returns it if possible.
	        /// </summary>
	        /// <param name="data">Data to interpret</param>
	        /// <param name="datalen">Length of the data to interpret</param>
	        /// <returns></returns>
	        internal static EncryptedBriefcaseHeader FromBytes(Byte[] data, Int32 datalen)
		{
			EncryptedBriefcaseHeader header = new EncryptedBriefcaseHeader();
			// A buffer that is too short yields a header with all fields zero and a null IV, not
			// an exception; callers must check MagicNumber.
			if (datalen >= HEADER_SIZE)
			{
				// Layout: magic at offset 0, major version at 4, minor at 6, a 16-byte IV at 8 to
				// 23, and the length at 24, giving 28 bytes. BitConverter uses the machine's byte
				// order.
				header.MagicNumber = BitConverter.ToInt32(data, 0);
				header.VersionMajor = BitConverter.ToInt16(data, 4);
				header.VersionMinor = BitConverter.ToInt16(data, 6);
				header.IV = new Byte[16];
				Array.Copy(data, 8, header.IV, 0, 16);
				header.XmlLength = BitConverter.ToInt32(data, 24);
			}

			return header;
		}
	}
}
