/*
 * Wraps a TCP client, optionally under TLS with a pinned certificate thumbprint, and reads from it
 * through a single receive buffer. Connect must be called first. WaitForData, GetNextChar,
 * PeekNextChar and GetNextUnsigned all draw bytes from the same buffer, which InternalReceive
 * refills only once every buffered byte has been consumed. Send writes straight to the stream.
 * Close, also reached through Dispose, closes the TLS stream and then the client.
 */
using System;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Net.Security;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// Encapsulates the low level interaction with the socket and SSL.
	/// </summary>
	internal sealed class LrnpConnection : IDisposable
	{
		private const int RECEIVE_BUFFER_SIZE = 4096;
		private TcpClient m_client;
		private LrnpSslStream m_sslconn;
		/// <summary>
		/// Bytes from m_recvpos up to m_recvlen have been received but not yet consumed; when the
		/// two meet, the next read refills the buffer from position zero.
		/// </summary>
		private byte[] m_recvbuf;
		private int m_recvlen;
		private int m_recvpos;

		public LrnpConnection()
		{
			m_recvbuf = new byte[RECEIVE_BUFFER_SIZE];
			m_recvlen = m_recvpos = 0;
		}


		/// <summary>
		/// Accepts the certificate only when the platform reports no policy errors; Connect then
		/// also compares the certificate's thumbprint.
		/// </summary>
		public static bool ValidateServerCertificate(
		  object sender,
		  X509Certificate certificate,
		  X509Chain chain,
		  SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors != SslPolicyErrors.None)
				return false;
			return true;
		}

		public void Connect(string ServerName, int port, string strCert)
		{
			m_client = null;
			m_sslconn = null;
			m_client = new TcpClient(ServerName, port);
			if (!m_client.Connected)
				throw new SocketException();
			// An empty thumbprint leaves the connection as plain TCP, so every later read and
			// write goes to the raw network stream.
			if (strCert.Length > 0)
			{
				m_sslconn = new LrnpSslStream(m_client.GetStream(), false, // leaveInner...
				new RemoteCertificateValidationCallback(ValidateServerCertificate));
				m_sslconn.AuthenticateAsClient(ServerName);
				// Check cert thumbprint
				string remoteCert = m_sslconn.RemoteCertificate.GetCertHashString();
				if (!String.Equals(remoteCert, strCert, StringComparison.OrdinalIgnoreCase))
					throw new SslException("Certificate mismatch");
			}
		}

		public void Close()
		{
			if (m_sslconn != null)
				m_sslconn.Close();

			if (m_client != null)
				m_client.Close();
		}

		/// <summary>
		/// Returns true at once when buffered bytes remain; otherwise it polls for data between
		/// sleeps and returns whether a byte could then be peeked.
		/// </summary>
		public bool WaitForData(int iMilliSeconds)
		{
			if (m_recvpos < m_recvlen) 
                return true;

			// The wait is split into 100 ms slices, with the last slice holding the remainder: 250
			// ms gives slices of 100, 100 and 50 ms, and 0 ms gives one slice of 0 ms.
			uint iCount = (uint)iMilliSeconds / 100U;
			iCount += (uint)(((uint)iMilliSeconds % 100U) > 0 ? 1 : 0);
			uint iLast = (uint)iMilliSeconds % 100U;
			if (iLast == 0 && iCount > 0)
				iLast = 100U;
			if (iCount == 0)
				iCount = 1;
			bool bData = false;
			for (; iCount > 0 && !bData; iCount--)
			{
				// When the wait is an exact multiple of 100, the last slice is a full 100 ms.
				if (iCount == 1) Thread.Sleep((int)iLast);
				else Thread.Sleep(100);
				if (m_sslconn != null)
				{
					if (m_sslconn.DataAvailable)
					{
						bData = true;
						break;
					}
				}
				else
				{
					if (m_client.GetStream().DataAvailable)
					{
						bData = true;
						break;
					}
				}
			}
			if (bData)
			{
				char c = '\0';
				// Peeking fills the receive buffer and may block; after data is seen, the read
				// timeout is set to infinite (through the socket, which takes Infinite on every
				// platform; TcpClient passes -1 on to setsockopt, which Linux refuses).
				bool found = PeekNextChar(ref c);

				if (m_sslconn != null)
					m_sslconn.ReadTimeout = System.Threading.Timeout.Infinite;
				else
					this.m_client.Client.ReceiveTimeout = System.Threading.Timeout.Infinite;

				return found;
			}

			return false;
		}


		private void InternalReceive()
		{
			int n;
			if (m_recvpos >= m_recvlen)
			{
				m_recvpos = 0;
				// This may block
				n = Receive(m_recvbuf, 0, m_recvbuf.Length);
				// A read that returns zero leaves m_recvlen at zero, so GetNextChar and
				// PeekNextChar report false.
				m_recvlen = n;
			}
		}


		public bool GetNextChar(ref char c)
		{
			InternalReceive();
			if (m_recvpos < m_recvlen)
			{
				// Each byte maps to one char by value, so multibyte text arrives as separate
				// chars.
				c = (char)m_recvbuf[m_recvpos];
				++m_recvpos;
				return true;
			}
			return false;
		}

		public bool PeekNextChar(ref char c)
		{
			InternalReceive();
			if (m_recvpos < m_recvlen)
			{
				c = (char)m_recvbuf[m_recvpos];
				return true;
			}
			return false;
		}

		public bool GetNextUnsigned(ref int n)
		{
			n = 0;
			char c = '\0';

			// Fails without consuming anything unless the next char is a digit; otherwise it
			// consumes the whole run of digits, so "42x" yields 42 and leaves 'x' to be read next.
			if (!PeekNextChar(ref c) || c < '0' || c > '9') return false;

			while (PeekNextChar(ref c) && c >= '0' && c <= '9')
			{
				GetNextChar(ref c);
				n = n * 10 + c - '0';
			}

			return true;
		}

		private int Receive(byte[] buffer, int offset, int size)
		{
			if (m_sslconn != null)
				return m_sslconn.Read(buffer, offset, size);
			else
				return m_client.GetStream().Read(buffer, offset, size);
		}

		public int Send(byte[] buffer)
		{
			if (m_sslconn != null)
			{
				m_sslconn.Write(buffer);
				m_sslconn.Flush();
			}
			else
				this.m_client.GetStream().Write(buffer, 0, buffer.Length);
			return buffer.Length;
		}


		#region IDisposable Members

		void System.IDisposable.Dispose()
		{
			Close();
		}

		#endregion


	}
}
