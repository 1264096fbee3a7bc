using System;

namespace Obnevio.HttpClient
{
	/// <summary>
	/// Read-only snapshot of the server certificate; no setter exists, so values are filled from
	/// inside the library and never change afterward.
	/// </summary>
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

		/// <summary>
		/// Key size is an int in bits as reported, zero when never filled in.
		/// </summary>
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
