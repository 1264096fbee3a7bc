/*
 * Reads a connection saved as a COM IStream and fills Struct with host, repository, ports, user,
 * password, token and locks for Session.CreateFromSerializedLFConnection. The constructor copies
 * the whole stream, which must be 1 to 65535 bytes, into a buffer. It first looks for a four-byte
 * marker followed by XML, then tries three fixed-layout struct formats, newest first. The first
 * parser that returns true wins, and exceptions from any parser are swallowed so the next format
 * is tried. Scrambled passwords and tokens are decrypted by UnscrambleString or UnscrambleBytes
 * with TripleDES.
 */
using System;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Security.Principal;
/*
*  LFConnection Serialization and Deserialization
*  
*  IMPORTANT: This module contains the private LF DrawingServer Library's LFConnection 
*  serialization and deserialization code.  This must not change for backwards compatibility!
*
*/
namespace Obnevio.RepositoryAccess
{
	#region Private LFRepository Connection Deserialization

	/// <summary>
	/// Internal structure for deserializing a serialized connection
	/// </summary>
	internal class SerializedLFConnection
	{
		/// <summary>
		/// Filled by whichever parser succeeds; if every parser fails, the constructor throws and
		/// this value is never used.
		/// </summary>
		public LFSerializedConnectionStruct Struct;
		
		/// <summary>
		/// Private values passed as the origin argument of IStream.Seek; inside this class the name
		/// hides System.IO.SeekOrigin.
		/// </summary>
		private enum SeekOrigin
		{
			Begin = 0,			// Seek relative to the beginning of the stream
			Current = 1,		// Seek relative to the current seek pointer
			End = 2,			// Seek relative to the end of the stream
		}

		/// <summary>
		/// The constructor. Use this if sc is a IStream interface for a serialized LFRepository object.
		/// </summary>
		/// <param name="serializedConn">The serialized connection object. It should be a COM IStream object, not IStream managed object.</param>
		[System.Security.SecuritySafeCritical]
		public SerializedLFConnection(object serializedConn)
		{

			// Unmanaged out-parameters for IStream.Seek and IStream.Read. Both start as zero so
			// the finally block frees only what was allocated.
			IntPtr filesizePtr = IntPtr.Zero;
			IntPtr readBytesPtr = IntPtr.Zero;
			try
			{
				// Cast to an IStream COM interface given from stream controller
				IStream ifsSource = serializedConn as IStream;
				// Only objects that implement the COM IStream interface pass this cast; a managed
				// Stream gives null and is rejected.
				if (ifsSource == null)
				{
					throw new ArgumentException("Not a serialized LFConnection.", "serializedConn");
				}

				// Determine the source file size
				filesizePtr = Marshal.AllocHGlobal(8);
				// Eight bytes receive the 64-bit seek position and four bytes receive the count of
				// bytes read.
				readBytesPtr = Marshal.AllocHGlobal(4);
				// Passing IntPtr.Zero discards the resulting position; this seek only rewinds the
				// stream before measuring it.
				ifsSource.Seek(0, (int)SeekOrigin.Begin, IntPtr.Zero);
				// Seeking zero bytes from the end reports the new position, which equals the
				// stream length. IntPtrToInt reads only the first four bytes of that 8-byte value.
				ifsSource.Seek(0, (int)SeekOrigin.End, filesizePtr);
				int filesize = SerializedLFConnection.IntPtrToInt(filesizePtr);

				// Validate the filesize (new file version? or something corrupt)
				if ((filesize <= 0) || (filesize > 65535)) // File is between 1 and 64KB long
				{
					throw new ArgumentException("Invalid serialized LFConnection.", "serializedConn");
				}

				// Read the entire source file into our buffer
				byte[] lpBuffer = new byte[filesize];
				int nNumberOfBytesRead = 0;
				ifsSource.Seek(0, (int)SeekOrigin.Begin, IntPtr.Zero);
				// Read may return fewer bytes than requested, so the XML scan uses the reported
				// count. The struct parsers below use the full buffer length instead.
				ifsSource.Read(lpBuffer, lpBuffer.Length, readBytesPtr);
				nNumberOfBytesRead = SerializedLFConnection.IntPtrToInt(readBytesPtr);

				// Check to see whether it's an XML serialized connection
				bool connected = false;
				// Each byte offset is tested for the marker, read in machine byte order. The bound
				// stops four bytes short of the end so BitConverter never reads past the data.
				for (int n = 0; n < nNumberOfBytesRead - 4; n++)
				{
					if (BitConverter.ToInt32(lpBuffer, n) == 0x0207FA02)
					{
						try
						{
							// Example: a marker at n = 10 makes the XML start at offset 14 with
							// nNumberOfBytesRead - 14 bytes.
							int offset = n + 4;
							connected = ParseConnectionFromXml(lpBuffer, offset, nNumberOfBytesRead - offset);
							// The scan stops at the first marker whose parse does not throw,
							// whether it returned true or false. A throwing parse lets the scan
							// move on to later occurrences.
							break;
						}
						catch
						{

						}
					}
				}

				// It's not an XML serialized connection, so check for struct
				// Note: The following code is just for completeness. The assumption is that users
				// would never call PutSerializedLFConnection to save a deprecated connection structure.
				// Unfortunately, we have no other way of checking this against sneaky builds of LF.

				if (!connected)
				{
					// Every struct parser copies Marshal.SizeOf bytes of its layout from the start
					// of the buffer. A buffer that is too short throws inside the parser, the
					// catch swallows it, and the next older layout is tried.
					try
					{
						connected = ParseConnectionFromStruct3(lpBuffer, 0, lpBuffer.Length);
					}
					catch
					{
					}
				}

				if (!connected)
				{
					try
					{
						connected = ParseConnectionFromStruct2(lpBuffer, 0, lpBuffer.Length);
					}
					catch
					{
					}
				}

				if (!connected)
				{
					try
					{
						connected = ParseConnectionFromStruct1(lpBuffer, 0, lpBuffer.Length);
					}
					catch
					{
					}
				}

				if (!connected)
				{
					// Reached only when the XML scan and all three struct layouts have failed.
					throw new ArgumentException("Invalid serialized LFConnection.", "serializedConn");
				}
			}
			finally
			{
				if (filesizePtr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(filesizePtr);
				}

				if (readBytesPtr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(readBytesPtr);
				}
			}
		}


		/// <summary>
		/// Parses the connection element. A missing port, notificationport, idletimeout or
		/// databaseguid attribute makes a conversion throw, which the caller treats as a failed
		/// match. The flag attributes are true only when exactly "1".
		/// </summary>
		private bool ParseConnectionFromXml(byte[] lpBuffer, int offset, int nNumberOfBytesRead)
		{
			MemoryStream ms = new MemoryStream(lpBuffer, offset, nNumberOfBytesRead, false);
			XmlReader reader = XmlUtil.GetStdReader(ms);
			if (!reader.ReadToFollowing("connection", XmlUtil.LfNamespace))
				return false;
			Struct.Host = reader.GetAttribute("host");
			Struct.Repository = reader.GetAttribute("database");
			Struct.HRef = reader.GetAttribute("href");
			Struct.Port = XmlConvert.ToInt32(reader.GetAttribute("port"));
			Struct.NotificationPort = XmlConvert.ToInt32(reader.GetAttribute("notificationport"));
			Struct.IdleTimeout = XmlConvert.ToInt32(reader.GetAttribute("idletimeout"));
			Struct.UserName = reader.GetAttribute("username");
			
			Struct.RepositoryGuid = new Guid(reader.GetAttribute("databaseguid"));
			Struct.ReadOnly = (reader.GetAttribute("readonly") == "1");
			Struct.Shared = (reader.GetAttribute("shared") == "1");
			Struct.FromCD = (reader.GetAttribute("fromcd") == "1");
			Struct.Secure = (reader.GetAttribute("secure") == "1");

			// These two values are optional. If serverfeatures is missing or bad, sid is skipped
			// as well, because both share one try block.
			try
			{
				Struct.ServerFeatures = XmlConvert.ToInt32(reader.GetAttribute("serverfeatures"));
				Struct.Sid = new SecurityIdentifier(reader.GetAttribute("sid"));
			}
			catch
			{
			}

			// An absent or empty password or token attribute becomes "" through UnscrambleString.
			Struct.Password = UnscrambleString(reader.GetAttribute("password"));
			Struct.Token = UnscrambleString(reader.GetAttribute("token"));
			
			List<LFLock> locks = new List<LFLock>();
			// Reads through the rest of the document and takes every element named lock. A lock
			// with a bad or missing number is dropped, and the remaining locks are still
			// collected.
			while (reader.Read())
			{
				if (reader.LocalName == "lock")
				{
					try
					{
						LFLock lfLock = new LFLock();
						lfLock.EntryId = XmlConvert.ToInt32(reader.GetAttribute("entryid"));
						lfLock.LockToken = reader.GetAttribute("token");
						lfLock.LockType = (LFLockType)XmlConvert.ToInt32(reader.GetAttribute("locktype"));
						lfLock.EntryPath = reader.GetAttribute("path");
						locks.Add(lfLock);
					}
					catch
					{
					}
				}
			}
			Struct.Locks = locks.ToArray();

			return true;
		}

		/// <summary>
		/// Maps the buffer onto the version-3 layout by pinning a copy of it. The "LFSC" header and
		/// trailer must both match, or the method returns false.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		private bool ParseConnectionFromStruct3(byte[] lpBuffer, int offset, int nNumberOfBytesRead)
		{
			int Size = Marshal.SizeOf(typeof(LFSerializedConnectionStruct3));
			byte[] rgbBuffer = new byte[Size];
			Array.Copy(lpBuffer, rgbBuffer, Size);
			GCHandle handle = GCHandle.Alloc(rgbBuffer, GCHandleType.Pinned);
			Object retVal = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(LFSerializedConnectionStruct3));
			LFSerializedConnectionStruct3 s = (LFSerializedConnectionStruct3)retVal;
			handle.Free();

			if ("LFSC".CompareTo(s.Header) == 0 && "LFSC".CompareTo(s.Trailer) == 0)
			{
				Struct.Host = s.Host;
				Struct.Repository = s.Repository;
				Struct.HRef = s.HRef;
				Struct.Port = s.Port;
				Struct.NotificationPort = s.NotificationPort;
				Struct.IdleTimeout = s.IdleTimeout;
				Struct.UserName = s.UserName;
				Struct.RepositoryGuid = s.RepositoryGuid;
				Struct.ReadOnly = s.ReadOnly;
				Struct.Shared = s.Shared;
				Struct.FromCD = s.FromCD;
				// The struct layouts carry no TLS flag, so a connection restored from them never
				// uses TLS.
				Struct.Secure = false;
				Struct.ServerFeatures = s.ServerFeatures;

				if (s.PasswordEncrypted == false)
				{
					Struct.Password = s.Password;
				}
				else
				{
					// The scrambled password sits in a string field, so its UTF-16 bytes are taken
					// back. Only PasswordLength of them are decrypted, and NUL padding is trimmed
					// from the result.
					byte[] encryptedBytes = System.Text.Encoding.Unicode.GetBytes(s.Password);
					string plainText = UnscrambleBytes(LFStreamKey, encryptedBytes, s.PasswordLength, s.Salt);
					Struct.Password = plainText.TrimEnd(new char[] { '\0' });
				}

				if (s.TokenEncrypted == false)
				{
					Struct.Token = s.Token;
				}
				else
				{
					byte[] encryptedBytes = System.Text.Encoding.Unicode.GetBytes(s.Token);
					string plainText = UnscrambleBytes(LFStreamKey, encryptedBytes, s.TokenLength, s.Salt);
					Struct.Token = plainText.TrimEnd(new char[] { '\0' });
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Uses the same steps as ParseConnectionFromStruct3, applied to the version-2 layout.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		private bool ParseConnectionFromStruct2(byte[] lpBuffer, int offset, int nNumberOfBytesRead)
		{
			int Size = Marshal.SizeOf(typeof(LFSerializedConnectionStruct2));
			byte[] rgbBuffer = new byte[Size];
			Array.Copy(lpBuffer, rgbBuffer, Size);
			GCHandle handle = GCHandle.Alloc(rgbBuffer, GCHandleType.Pinned);
			Object retVal = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(LFSerializedConnectionStruct2));
			LFSerializedConnectionStruct2 s = (LFSerializedConnectionStruct2)retVal;
			handle.Free();

			if ("LFSC".CompareTo(s.Header) == 0 && "LFSC".CompareTo(s.Trailer) == 0)
			{
				Struct.Host = s.Host;
				Struct.Repository = s.Repository;
				Struct.HRef = s.HRef;
				Struct.Port = s.Port;
				Struct.NotificationPort = s.NotificationPort;
				Struct.IdleTimeout = s.IdleTimeout;
				Struct.UserName = s.UserName;
				Struct.RepositoryGuid = s.RepositoryGuid;
				Struct.ReadOnly = s.ReadOnly;
				Struct.Shared = s.Shared;
				Struct.FromCD = s.FromCD;
				Struct.Secure = false;
				Struct.ServerFeatures = s.ServerFeatures;

				if (s.PasswordEncrypted == false)
				{
					Struct.Password = s.Password;
				}
				else
				{
					byte[] encryptedBytes = System.Text.Encoding.Unicode.GetBytes(s.Password);
					string plainText = UnscrambleBytes(LFStreamKey, encryptedBytes, s.PasswordLength, s.Salt);
					Struct.Password = plainText.TrimEnd(new char[] { '\0' });
				}

				if (s.TokenEncrypted == false)
				{
					Struct.Token = s.Token;
				}
				else
				{
					byte[] encryptedBytes = System.Text.Encoding.Unicode.GetBytes(s.Token);
					string plainText = UnscrambleBytes(LFStreamKey, encryptedBytes, s.TokenLength, s.Salt);
					Struct.Token = plainText.TrimEnd(new char[] { '\0' });
				}

				return true;
			}


			return false;
		}

		/// <summary>
		/// The version-1 layout sets neither FromCD nor ServerFeatures, so both keep their default
		/// values in Struct.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		private bool ParseConnectionFromStruct1(byte[] lpBuffer, int offset, int nNumberOfBytesRead)
		{
			int Size = Marshal.SizeOf(typeof(LFSerializedConnectionStruct1));
			byte[] rgbBuffer = new byte[Size];
			Array.Copy(lpBuffer, rgbBuffer, Size);
			GCHandle handle = GCHandle.Alloc(rgbBuffer, GCHandleType.Pinned);
			Object retVal = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(LFSerializedConnectionStruct1));
			LFSerializedConnectionStruct1 s = (LFSerializedConnectionStruct1)retVal;
			handle.Free();

			if ("LFSC".CompareTo(s.Header) == 0 && "LFSC".CompareTo(s.Trailer) == 0)
			{
				Struct.Host = s.Host;
				Struct.Repository = s.Repository;
				Struct.HRef = s.HRef;
				Struct.Port = s.Port;
				Struct.NotificationPort = s.NotificationPort;
				Struct.IdleTimeout = s.IdleTimeout;
				Struct.UserName = s.UserName;
				Struct.RepositoryGuid = s.RepositoryGuid;
				Struct.ReadOnly = s.ReadOnly;
				Struct.Shared = s.Shared;
				Struct.Secure = false;

				if (s.PasswordEncrypted == false)
				{
					Struct.Password = s.Password;
				}
				else
				{
					byte[] encryptedBytes = System.Text.Encoding.Unicode.GetBytes(s.Password);
					string plainText = UnscrambleBytes(LFStreamKey, encryptedBytes, s.PasswordLength, s.Salt);
					Struct.Password = plainText.TrimEnd(new char[] { '\0' });
				}

				if (s.TokenEncrypted == false)
				{
					Struct.Token = s.Token;
				}
				else
				{
					byte[] encryptedBytes = System.Text.Encoding.Unicode.GetBytes(s.Token);
					string plainText = UnscrambleBytes(LFStreamKey, encryptedBytes, s.TokenLength, s.Salt);
					Struct.Token = plainText.TrimEnd(new char[] { '\0' });
				}

				return true;
			}


			return false;
		}

		/// <summary>
		/// Reads four bytes at p as an Int32 in machine byte order. A null pointer yields 0.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		static private int IntPtrToInt(IntPtr p)
		{
			if (p == IntPtr.Zero)
			{
				return 0;
			}

			byte[] buf = new byte[4];
			Marshal.Copy(p, buf, 0, buf.Length);
			return BitConverter.ToInt32(buf, 0);
		}

		/// <summary>
		/// Decodes base64, takes the first two bytes as salt and the rest as ciphertext. For
		/// example, 18 decoded bytes give a 2-byte salt and 16 bytes of ciphertext.
		/// </summary>
		static private string UnscrambleString(string encrypted)
		{
			if (string.IsNullOrEmpty(encrypted))
			{
				return "";
			}

			/* decode from base64 */
			byte[] bytes = Convert.FromBase64String(encrypted);

			/* the salt is the first two bytes */
			byte[] salt = new byte[2];
			// Only a debug build checks this. In a release build, fewer than two decoded bytes
			// make the array allocation or the copy throw.
			Debug.Assert(bytes.Length >= salt.Length);
			byte[] encryptedbytes = new byte[bytes.Length - salt.Length];
			Array.Copy(bytes, salt, salt.Length);
			Array.Copy(bytes, salt.Length, encryptedbytes, 0, encryptedbytes.Length);
			return UnscrambleBytes(LFXmlStreamKey, encryptedbytes, encryptedbytes.Length, salt);
		}

		/// <summary>
		/// Builds a salted copy of the key, derives a TripleDES key from it with MD5 and a zero IV,
		/// and decrypts in CBC mode with PKCS7 padding. The plaintext is decoded as UTF-16.
		/// </summary>
		static private string UnscrambleBytes(byte[] streamKey, byte[] encryptedBytes, int encryptedLength, byte[] salt)
		{
			byte[] modifiedKey = new byte[streamKey.Length];
			Array.Copy(streamKey, modifiedKey, streamKey.Length);
			/* Then we modify it based on the salt to get our modified key */
			for (int i = 0; i < modifiedKey.Length; ++i)
			{
				// Even key positions add salt[0] and odd positions add salt[1], wrapping modulo
				// 256. For example, 0xF0 + 0x20 stores 0x10.
				modifiedKey[i] += salt[i % 2];
			}

			/* Set up the cipher and decrypt */
			string plainText;
			using (TripleDESCryptoServiceProvider descsp = new TripleDESCryptoServiceProvider())
			{
				descsp.Mode = CipherMode.CBC;
				descsp.Padding = PaddingMode.PKCS7;
#pragma warning disable 618
				descsp.IV = new byte[8];
#pragma warning restore 618
				/* grab the key */
				PasswordDeriveBytes pdb = new PasswordDeriveBytes(modifiedKey, null);
				descsp.Key = pdb.CryptDeriveKey("TripleDES", "MD5", descsp.KeySize, descsp.IV);
				using (ICryptoTransform decryptor = descsp.CreateDecryptor())
				{
					byte[] plainbytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedLength);
					/* strings are stored in unicode in the database, by LF */
					plainText = System.Text.Encoding.Unicode.GetString(plainbytes);
				}
			}
			return plainText;
		}

		// Placeholder key bytes
		private static readonly byte[] LFXmlStreamKey = new byte[]
				{ 0x0, 0x0, 0x0, 0x0,
				0x0, 0x0, 0x0, 0x0,
				0x0, 0x0, 0x0, 0x0,
				0x0, 0x0, 0x0, 0x0 };
		// Placeholder key bytes
		private static readonly byte[] LFStreamKey = new byte[]
				{ 0x0, 0x0, 0x0, 0x0,
				0x0, 0x0, 0x0, 0x0,
				0x0, 0x0, 0x0, 0x0,
				0x0, 0x0, 0x0, 0x0 };
	}
	#endregion

}
