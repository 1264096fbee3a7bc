/*
 * Captures a snapshot of the server certificate of an open secure WinHTTP request. The constructor
 * queries the certificate description once, copies each native string into a managed field and
 * frees it. It then takes the certificate context separately to compute a thumbprint. Afterwards
 * the object holds only managed values, so its read-only properties need no native handle.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Obnevio.HttpClient
{
	public sealed class HttpCertificateInfo
	{
		private DateTime validFrom;

		private DateTime expiry;

		private string subject;

		private string issuer;

		private string protocolName;

		private string sigAlgName;

		private string cryptAlgName;

		private string thumbprint;

		private int keySize;

		/// <summary>
		/// Reads the certificate of a secure request through WINHTTP_OPTION_SECURITY_CERTIFICATE_STRUCT,
		/// and its thumbprint from WINHTTP_OPTION_SERVER_CERT_CONTEXT.
		/// </summary>
		internal unsafe HttpCertificateInfo(void* hRequest)
		{
			// bufferLength starts as the struct size and is passed by pointer, so the query fills
			// info in place; a zero return raises HttpException wrapping the last Win32 error.
			WINHTTP_CERTIFICATE_INFO info;
			uint bufferLength = (uint)sizeof(WINHTTP_CERTIFICATE_INFO);
			if (NativeMethods.WinHttpQueryOption(hRequest, 32u, &info, &bufferLength) == 0)
			{
				throw new HttpException("Reading the server certificate failed.", new Win32Exception());
			}
			// DateTime.FromFileTime converts the FILETIME values to local time.
			this.expiry = DateTime.FromFileTime(info.ftExpiry);
			this.validFrom = DateTime.FromFileTime(info.ftStart);
			// Each TakeString call copies and then frees one native string, so every string
			// pointer in info is released exactly once.
			this.subject = HttpCertificateInfo.TakeString(info.lpszSubjectInfo);
			this.issuer = HttpCertificateInfo.TakeString(info.lpszIssuerInfo);
			this.protocolName = HttpCertificateInfo.TakeString(info.lpszProtocolName);
			this.sigAlgName = HttpCertificateInfo.TakeString(info.lpszSignatureAlgName);
			this.cryptAlgName = HttpCertificateInfo.TakeString(info.lpszEncryptionAlgName);
			this.keySize = (int)info.dwKeySize;
			// This second query is optional: if it fails, Thumbprint stays null instead of
			// throwing.
			void* ptr = null;
			bufferLength = (uint)sizeof(void*);
			if (NativeMethods.WinHttpQueryOption(hRequest, 78u, &ptr, &bufferLength) != 0)
			{
				// The certificate is built from the context's encoded bytes: Mono does not take
				// a CERT_CONTEXT handle (X509Certificate2(IntPtr) throws there).
				CERT_CONTEXT* context = (CERT_CONTEXT*)ptr;
				// The bytes are copied into managed memory before CertFreeCertificateContext runs,
				// because the context pointer is invalid after that call.
				byte[] encoded = new byte[context->cbCertEncoded];
				Marshal.Copy(context->pbCertEncoded, encoded, 0, encoded.Length);
				using (X509Certificate2 x509Certificate = new X509Certificate2(encoded))
				{
					this.thumbprint = x509Certificate.Thumbprint;
				}
				NativeMethods.CertFreeCertificateContext(ptr);
			}
		}

		/// <summary>
		/// Copies a string WinHTTP allocated, then frees it (FreeHGlobal is LocalFree).
		/// </summary>
		private static string TakeString(IntPtr value)
		{
			// PtrToStringUni returns null for a null pointer, so an absent field becomes a null
			// property.
			string result = Marshal.PtrToStringUni(value);
			Marshal.FreeHGlobal(value);
			return result;
		}

		public DateTime ValidFrom
		{
			get
			{
				return this.validFrom;
			}
		}

		public DateTime Expiry
		{
			get
			{
				return this.expiry;
			}
		}

		public string Subject
		{
			get
			{
				return this.subject;
			}
		}

		public string Issuer
		{
			get
			{
				return this.issuer;
			}
		}

		public string ProtocolName
		{
			get
			{
				return this.protocolName;
			}
		}

		public string SignatureAlgorithmName
		{
			get
			{
				return this.sigAlgName;
			}
		}

		public string EncryptionAlgorithmName
		{
			get
			{
				return this.cryptAlgName;
			}
		}

		public int KeySize
		{
			get
			{
				return this.keySize;
			}
		}

		public string Thumbprint
		{
			get
			{
				return this.thumbprint;
			}
		}
	}
}
