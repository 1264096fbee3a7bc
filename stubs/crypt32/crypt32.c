/*
 * Stand-in for the one function of Windows' crypt32.dll that ObnevioHttpClient (007) calls, so
 * that it runs under Mono on Linux. The build of 007 compiles it to libcrypt32.so beside the
 * assembly, where Mono finds it for DllImport("crypt32.dll").
 *
 * CertFreeCertificateContext frees a certificate context that the winhttp stand-in
 * (stubs/winhttp) handed out for WINHTTP_OPTION_SERVER_CERT_CONTEXT: one malloc'ed block, the
 * CERT_CONTEXT with its encoded certificate after it.
 */
#include <stdlib.h>

int CertFreeCertificateContext(const void *pCertContext)
{
	free((void *)pCertContext);
	return 1;
}
