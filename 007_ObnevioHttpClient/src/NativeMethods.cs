using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obnevio.HttpClient
{
	/// <summary>
	/// The native side of the library: the WinHTTP functions it calls, the SSPI function table of
	/// Negotiate and the small memory helpers the classes share. On Linux winhttp.dll and
	/// secur32.dll are the stand-ins in stubs/winhttp and stubs/secur32.
	/// </summary>
	internal static class NativeMethods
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

		[DllImport("secur32.dll")]
		internal static extern unsafe _SECURITY_FUNCTION_TABLE_W* InitSecurityInterfaceW();

		/// <summary>
		/// Tears an HSessProxy down: its session handle is closed and cleared.
		/// </summary>
		internal static unsafe void CloseSession(HSessProxy* proxy)
		{
			void* ptr = proxy->hSession;
			if (ptr != null)
			{
				NativeMethods.WinHttpCloseHandle(ptr);
				proxy->hSession = null;
			}
		}

		internal static unsafe void delete(void* ptr)
		{
			Marshal.FreeHGlobal((IntPtr)ptr);
		}

		internal static unsafe void* Allocate(ulong size)
		{
			return (void*)Marshal.AllocHGlobal((IntPtr)(long)size);
		}

		internal static unsafe void Free(void* ptr)
		{
			Marshal.FreeHGlobal((IntPtr)ptr);
		}

		internal static void AppendByte(byte value, StringBuilder builder)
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
	/// The SSPI side of one Negotiate exchange: the signed-in user's credentials, the security
	/// context made with them, and the status the context's last step gave.
	/// </summary>
	internal struct HttpContextProxy
	{
		internal _SecHandle hCredentials;

		internal _SecHandle hContext;

		internal bool hasCredentials;

		internal bool hasContext;

		/// <summary>
		/// SEC_I_CONTINUE_NEEDED while the context waits for the server's next token.
		/// </summary>
		internal int status;
	}

	/// <summary>
	/// SecHandle, as CredHandle and CtxtHandle.
	/// </summary>
	internal struct _SecHandle
	{
		internal UIntPtr dwLower;

		internal UIntPtr dwUpper;
	}

	internal struct _SecBuffer
	{
		internal uint cbBuffer;

		internal uint BufferType;

		internal unsafe void* pvBuffer;
	}

	internal struct _SecBufferDesc
	{
		internal uint ulVersion;

		internal uint cBuffers;

		internal unsafe _SecBuffer* pBuffers;
	}

	/// <summary>
	/// The SSPI function table InitSecurityInterfaceW gives (secur32.dll), as far as the last
	/// entry called, FreeContextBuffer; each entry is called through its delegate below.
	/// </summary>
	internal struct _SECURITY_FUNCTION_TABLE_W
	{
		internal uint dwVersion;

		internal unsafe void* EnumerateSecurityPackagesW;

		internal unsafe void* QueryCredentialsAttributesW;

		internal unsafe void* AcquireCredentialsHandleW;

		internal unsafe void* FreeCredentialsHandle;

		internal unsafe void* Reserved2;

		internal unsafe void* InitializeSecurityContextW;

		internal unsafe void* AcceptSecurityContext;

		internal unsafe void* CompleteAuthToken;

		internal unsafe void* DeleteSecurityContext;

		internal unsafe void* ApplyControlToken;

		internal unsafe void* QueryContextAttributesW;

		internal unsafe void* ImpersonateSecurityContext;

		internal unsafe void* RevertSecurityContext;

		internal unsafe void* MakeSignature;

		internal unsafe void* VerifySignature;

		internal unsafe void* FreeContextBuffer;
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
	internal unsafe delegate int ACQUIRE_CREDENTIALS_HANDLE_FN_W(string pszPrincipal, string pszPackage, uint fCredentialUse, void* pvLogonId, void* pAuthData, void* pGetKeyFn, void* pvGetKeyArgument, _SecHandle* phCredential, long* ptsExpiry);

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	internal unsafe delegate int FREE_CREDENTIALS_HANDLE_FN(_SecHandle* phCredential);

	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
	internal unsafe delegate int INIT_SECURITY_CONTEXT_FN_W(_SecHandle* phCredential, _SecHandle* phContext, string pszTargetName, uint fContextReq, uint Reserved1, uint TargetDataRep, _SecBufferDesc* pInput, uint Reserved2, _SecHandle* phNewContext, _SecBufferDesc* pOutput, uint* pfContextAttr, long* ptsExpiry);

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	internal unsafe delegate int DELETE_SECURITY_CONTEXT_FN(_SecHandle* phContext);

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	internal unsafe delegate int FREE_CONTEXT_BUFFER_FN(void* pvContextBuffer);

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
