using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obnevio.HttpClient
{
	/// <summary>
	/// The native side of the library: the WinHTTP functions it calls and the small memory
	/// helpers the classes share. On Linux winhttp.dll is the stand-in in stubs/winhttp.
	/// </summary>
	internal static class Module1
	{
		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern unsafe void* WinHttpOpen(string pszAgentW, uint dwAccessType, string pszProxyW, string pszProxyBypassW, uint dwFlags);

		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern unsafe void* WinHttpConnect(void* hSession, string pswzServerName, ushort nServerPort, uint dwReserved);

		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern unsafe void* WinHttpOpenRequest(void* hConnect, string pwszVerb, string pwszObjectName, string pwszVersion, string pwszReferrer, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] ppwszAcceptTypes, uint dwFlags);

		[DllImport("winhttp.dll", SetLastError = true)]
		internal static extern unsafe int WinHttpSetTimeouts(void* hInternet, int nResolveTimeout, int nConnectTimeout, int nSendTimeout, int nReceiveTimeout);

		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern unsafe int WinHttpSendRequest(void* hRequest, string lpszHeaders, uint dwHeadersLength, void* lpOptional, uint dwOptionalLength, uint dwTotalLength, ulong dwContext);

		[DllImport("winhttp.dll", SetLastError = true)]
		internal static extern unsafe int WinHttpWriteData(void* hRequest, void* lpBuffer, uint dwNumberOfBytesToWrite, uint* lpdwNumberOfBytesWritten);

		[DllImport("winhttp.dll", SetLastError = true)]
		internal static extern unsafe int WinHttpReceiveResponse(void* hRequest, void* lpReserved);

		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern unsafe int WinHttpQueryHeaders(void* hRequest, uint dwInfoLevel, string pwszName, void* lpBuffer, uint* lpdwBufferLength, uint* lpdwIndex);

		[DllImport("winhttp.dll", SetLastError = true)]
		internal static extern unsafe int WinHttpReadData(void* hRequest, void* lpBuffer, uint dwNumberOfBytesToRead, uint* lpdwNumberOfBytesRead);

		[DllImport("winhttp.dll", SetLastError = true)]
		internal static extern unsafe int WinHttpQueryOption(void* hInternet, uint dwOption, void* lpBuffer, uint* lpdwBufferLength);

		[DllImport("winhttp.dll", SetLastError = true)]
		internal static extern unsafe int WinHttpCloseHandle(void* hInternet);

		[DllImport("winhttp.dll", SetLastError = true)]
		internal static extern unsafe void* WinHttpSetStatusCallback(void* hInternet, void* lpfnInternetCallback, uint dwNotificationFlags, ulong dwReserved);

		[DllImport("crypt32.dll", SetLastError = true)]
		internal static extern unsafe int CertFreeCertificateContext(void* pCertContext);

		/// <summary>
		/// Tears an HSessProxy down: its session handle is closed and cleared.
		/// </summary>
		internal static unsafe void dv(HSessProxy* proxy)
		{
			void* ptr = proxy->hSession;
			if (ptr != null)
			{
				Module1.WinHttpCloseHandle(ptr);
				proxy->hSession = null;
			}
		}

		internal static unsafe void delete(void* ptr)
		{
			Marshal.FreeHGlobal((IntPtr)ptr);
		}

		internal static unsafe void* gx(ulong size)
		{
			return (void*)Marshal.AllocHGlobal((IntPtr)(long)size);
		}

		internal static unsafe void gw(void* ptr)
		{
			Marshal.FreeHGlobal((IntPtr)ptr);
		}

		internal static void ei(byte value, StringBuilder builder)
		{
			builder.Append((char)value);
		}
	}

	/// <summary>
	/// Native holder of the WinHTTP session handle an HttpConnection opens.
	/// </summary>
	internal struct HSessProxy
	{
		internal unsafe void* hSession;
	}

	/// <summary>
	/// The SSPI security context of a Negotiate exchange. Negotiate is Windows sign-in and is not
	/// carried out here, so the context holds nothing.
	/// </summary>
	internal struct HttpContextProxy
	{
	}

	/// <summary>
	/// The SSPI function table (secur32.dll); not loaded here, as Negotiate is not carried out.
	/// </summary>
	internal struct _SECURITY_FUNCTION_TABLE_W
	{
	}

	/// <summary>
	/// WINHTTP_CERTIFICATE_INFO, as WinHttpQueryOption fills it; the strings are LocalAlloc'ed.
	/// </summary>
	internal struct WINHTTP_CERTIFICATE_INFO
	{
		internal long ftExpiry;

		internal long ftStart;

		internal IntPtr lpszSubjectInfo;

		internal IntPtr lpszIssuerInfo;

		internal IntPtr lpszProtocolName;

		internal IntPtr lpszSignatureAlgName;

		internal IntPtr lpszEncryptionAlgName;

		internal uint dwKeySize;
	}

	/// <summary>
	/// CERT_CONTEXT, as WINHTTP_OPTION_SERVER_CERT_CONTEXT hands it out; freed with
	/// CertFreeCertificateContext.
	/// </summary>
	internal struct CERT_CONTEXT
	{
		internal uint dwCertEncodingType;

		internal IntPtr pbCertEncoded;

		internal uint cbCertEncoded;

		internal IntPtr pCertInfo;

		internal IntPtr hCertStore;
	}
}
