/*
 * Stand-in for Windows' secur32.dll (SSPI, the Windows sign-in behind Negotiate), so that the
 * Negotiate exchange of ObnevioHttpClient (007) runs under Mono on Linux. The build of 007
 * compiles it to libsecur32.so beside the assembly, where Mono finds it for
 * DllImport("secur32.dll").
 *
 * Windows sign-in is not rebuilt, and this stand-in checks nothing. It holds only what 007 calls:
 * InitSecurityInterfaceW and, through the function table it returns, AcquireCredentialsHandleW,
 * FreeCredentialsHandle, InitializeSecurityContextW, DeleteSecurityContext and FreeContextBuffer,
 * for the one package "Negotiate". The credentials are always those of the signed-in user, which
 * here is the Linux user running the process (its name from getpwuid(geteuid()), else $USER).
 * A token is plain UTF-8 text naming that user and the target the context was made for (the
 * server principal, empty when none was given): "<user>\n<target>". The first call of a context
 * asks for the server's answer (SEC_I_CONTINUE_NEEDED); a call given the server's token ends the
 * exchange (SEC_E_OK), and its token carries the server's token after a third line break.
 */
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t SECURITY_STATUS;
typedef uint32_t ULONG; /* Windows' unsigned long is 32 bits */
typedef uint16_t WCHAR;
typedef int64_t TimeStamp;

#define SEC_E_OK 0
#define SEC_I_CONTINUE_NEEDED 0x00090312
#define SEC_E_INSUFFICIENT_MEMORY ((SECURITY_STATUS)0x80090300)
#define SEC_E_INVALID_HANDLE ((SECURITY_STATUS)0x80090301)
#define SEC_E_SECPKG_NOT_FOUND ((SECURITY_STATUS)0x80090305)
#define SEC_E_INVALID_TOKEN ((SECURITY_STATUS)0x80090308)
#define SEC_E_BUFFER_TOO_SMALL ((SECURITY_STATUS)0x80090321)

#define SECBUFFER_TOKEN 2
#define ISC_REQ_ALLOCATE_MEMORY 0x00000100

/* Marks in dwUpper, so that a handle of the other kind or a foreign one is refused. */
#define CREDENTIALS_MARK 0x5EC0C4ED
#define CONTEXT_MARK 0x5EC0C7C7

typedef struct SecHandle
{
	uintptr_t dwLower;
	uintptr_t dwUpper;
} SecHandle;

typedef struct SecBuffer
{
	ULONG cbBuffer;
	ULONG BufferType;
	void *pvBuffer;
} SecBuffer;

typedef struct SecBufferDesc
{
	ULONG ulVersion;
	ULONG cBuffers;
	SecBuffer *pBuffers;
} SecBufferDesc;

typedef struct Credentials
{
	char *user;
} Credentials;

typedef struct Context
{
	char *user;
	char *target;
} Context;

static SECURITY_STATUS AcquireCredentialsHandleW(const WCHAR *pszPrincipal, const WCHAR *pszPackage,
	ULONG fCredentialUse, void *pvLogonId, void *pAuthData, void *pGetKeyFn, void *pvGetKeyArgument,
	SecHandle *phCredential, TimeStamp *ptsExpiry);
static SECURITY_STATUS FreeCredentialsHandle(SecHandle *phCredential);
static SECURITY_STATUS InitializeSecurityContextW(SecHandle *phCredential, SecHandle *phContext,
	const WCHAR *pszTargetName, ULONG fContextReq, ULONG Reserved1, ULONG TargetDataRep, SecBufferDesc *pInput,
	ULONG Reserved2, SecHandle *phNewContext, SecBufferDesc *pOutput, ULONG *pfContextAttr, TimeStamp *ptsExpiry);
static SECURITY_STATUS DeleteSecurityContext(SecHandle *phContext);
static SECURITY_STATUS FreeContextBuffer(void *pvContextBuffer);

/*
 * The function table as far as FreeContextBuffer; the entries 007 does not call stay NULL.
 */
typedef struct SecurityFunctionTableW
{
	ULONG dwVersion;
	void *EnumerateSecurityPackagesW;
	void *QueryCredentialsAttributesW;
	SECURITY_STATUS (*AcquireCredentialsHandleW)(const WCHAR *, const WCHAR *, ULONG, void *, void *, void *, void *,
		SecHandle *, TimeStamp *);
	SECURITY_STATUS (*FreeCredentialsHandle)(SecHandle *);
	void *Reserved2;
	SECURITY_STATUS (*InitializeSecurityContextW)(SecHandle *, SecHandle *, const WCHAR *, ULONG, ULONG, ULONG,
		SecBufferDesc *, ULONG, SecHandle *, SecBufferDesc *, ULONG *, TimeStamp *);
	void *AcceptSecurityContext;
	void *CompleteAuthToken;
	SECURITY_STATUS (*DeleteSecurityContext)(SecHandle *);
	void *ApplyControlToken;
	void *QueryContextAttributesW;
	void *ImpersonateSecurityContext;
	void *RevertSecurityContext;
	void *MakeSignature;
	void *VerifySignature;
	SECURITY_STATUS (*FreeContextBuffer)(void *);
} SecurityFunctionTableW;

static SecurityFunctionTableW table = {
	1, NULL, NULL, AcquireCredentialsHandleW, FreeCredentialsHandle, NULL, InitializeSecurityContextW, NULL, NULL,
	DeleteSecurityContext, NULL, NULL, NULL, NULL, NULL, NULL, FreeContextBuffer,
};

SecurityFunctionTableW *InitSecurityInterfaceW(void)
{
	return &table;
}

/*
 * A UTF-16 string as UTF-8 (the Basic Multilingual Plane; a surrogate half becomes '?'); NULL
 * gives "".
 */
static char *utf8(const WCHAR *s)
{
	size_t n = 0, i;
	char *text, *p;
	while (s != NULL && s[n] != 0)
		n++;
	text = p = malloc(3 * n + 1);
	if (text == NULL)
		return NULL;
	for (i = 0; i < n; i++)
	{
		unsigned c = s[i];
		if (c < 0x80)
			*p++ = (char)c;
		else if (c < 0x800)
		{
			*p++ = (char)(0xC0 | c >> 6);
			*p++ = (char)(0x80 | (c & 0x3F));
		}
		else if (c >= 0xD800 && c < 0xE000)
			*p++ = '?';
		else
		{
			*p++ = (char)(0xE0 | c >> 12);
			*p++ = (char)(0x80 | (c >> 6 & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*p = 0;
	return text;
}

static int is_negotiate(const WCHAR *s)
{
	const char *name = "negotiate";
	size_t i;
	for (i = 0; name[i] != 0; i++)
	{
		WCHAR c = s[i];
		if (c >= 'A' && c <= 'Z')
			c = (WCHAR)(c - 'A' + 'a');
		if (c != (WCHAR)name[i])
			return 0;
	}
	return s[i] == 0;
}

/*
 * The signed-in user: the Linux user the process runs as.
 */
static const char *signed_in_user(void)
{
	struct passwd *pw = getpwuid(geteuid());
	const char *name = pw != NULL ? pw->pw_name : getenv("USER");
	return name != NULL ? name : "";
}

static SECURITY_STATUS AcquireCredentialsHandleW(const WCHAR *pszPrincipal, const WCHAR *pszPackage,
	ULONG fCredentialUse, void *pvLogonId, void *pAuthData, void *pGetKeyFn, void *pvGetKeyArgument,
	SecHandle *phCredential, TimeStamp *ptsExpiry)
{
	Credentials *cred;
	if (pszPackage == NULL || !is_negotiate(pszPackage))
		return SEC_E_SECPKG_NOT_FOUND;
	if (phCredential == NULL)
		return SEC_E_INVALID_HANDLE;
	cred = malloc(sizeof(Credentials));
	if (cred == NULL || (cred->user = strdup(signed_in_user())) == NULL)
	{
		free(cred);
		return SEC_E_INSUFFICIENT_MEMORY;
	}
	phCredential->dwLower = (uintptr_t)cred;
	phCredential->dwUpper = CREDENTIALS_MARK;
	if (ptsExpiry != NULL)
		*ptsExpiry = INT64_MAX;
	return SEC_E_OK;
}

static SECURITY_STATUS FreeCredentialsHandle(SecHandle *phCredential)
{
	Credentials *cred;
	if (phCredential == NULL || phCredential->dwUpper != CREDENTIALS_MARK || phCredential->dwLower == 0)
		return SEC_E_INVALID_HANDLE;
	cred = (Credentials *)phCredential->dwLower;
	free(cred->user);
	free(cred);
	phCredential->dwLower = 0;
	phCredential->dwUpper = 0;
	return SEC_E_OK;
}

static SecBuffer *token_buffer(SecBufferDesc *desc)
{
	ULONG i;
	for (i = 0; desc != NULL && desc->pBuffers != NULL && i < desc->cBuffers; i++)
		if ((desc->pBuffers[i].BufferType & 0x0FFFFFFF) == SECBUFFER_TOKEN)
			return &desc->pBuffers[i];
	return NULL;
}

static SECURITY_STATUS InitializeSecurityContextW(SecHandle *phCredential, SecHandle *phContext,
	const WCHAR *pszTargetName, ULONG fContextReq, ULONG Reserved1, ULONG TargetDataRep, SecBufferDesc *pInput,
	ULONG Reserved2, SecHandle *phNewContext, SecBufferDesc *pOutput, ULONG *pfContextAttr, TimeStamp *ptsExpiry)
{
	SecBuffer *in = token_buffer(pInput), *out = token_buffer(pOutput);
	Context *ctx;
	size_t length, users, targets, inputs = in != NULL ? in->cbBuffer : 0;
	char *token;
	if (out == NULL)
		return SEC_E_INVALID_TOKEN;
	if (phContext == NULL)
	{
		Credentials *cred;
		if (phCredential == NULL || phCredential->dwUpper != CREDENTIALS_MARK || phCredential->dwLower == 0
			|| phNewContext == NULL)
			return SEC_E_INVALID_HANDLE;
		cred = (Credentials *)phCredential->dwLower;
		ctx = malloc(sizeof(Context));
		if (ctx == NULL)
			return SEC_E_INSUFFICIENT_MEMORY;
		ctx->user = strdup(cred->user);
		ctx->target = utf8(pszTargetName);
		if (ctx->user == NULL || ctx->target == NULL)
		{
			free(ctx->user);
			free(ctx->target);
			free(ctx);
			return SEC_E_INSUFFICIENT_MEMORY;
		}
		phNewContext->dwLower = (uintptr_t)ctx;
		phNewContext->dwUpper = CONTEXT_MARK;
	}
	else
	{
		if (phContext->dwUpper != CONTEXT_MARK || phContext->dwLower == 0)
			return SEC_E_INVALID_HANDLE;
		if (in == NULL || in->pvBuffer == NULL)
			return SEC_E_INVALID_TOKEN;
		ctx = (Context *)phContext->dwLower;
		if (phNewContext != NULL && phNewContext != phContext)
			*phNewContext = *phContext;
	}

	users = strlen(ctx->user);
	targets = strlen(ctx->target);
	length = users + 1 + targets + (phContext != NULL ? 1 + inputs : 0);
	if ((fContextReq & ISC_REQ_ALLOCATE_MEMORY) != 0)
	{
		out->pvBuffer = malloc(length);
		if (out->pvBuffer == NULL)
			return SEC_E_INSUFFICIENT_MEMORY;
	}
	else if (out->pvBuffer == NULL || out->cbBuffer < length)
		return SEC_E_BUFFER_TOO_SMALL;
	token = out->pvBuffer;
	memcpy(token, ctx->user, users);
	token[users] = '\n';
	memcpy(token + users + 1, ctx->target, targets);
	if (phContext != NULL)
	{
		token[users + 1 + targets] = '\n';
		memcpy(token + users + 2 + targets, in->pvBuffer, inputs);
	}
	out->cbBuffer = (ULONG)length;
	/* What is asked for is granted; the ISC_RET_* bits are those of the ISC_REQ_* asked. */
	if (pfContextAttr != NULL)
		*pfContextAttr = fContextReq;
	if (ptsExpiry != NULL)
		*ptsExpiry = INT64_MAX;
	return phContext == NULL ? SEC_I_CONTINUE_NEEDED : SEC_E_OK;
}

static SECURITY_STATUS DeleteSecurityContext(SecHandle *phContext)
{
	Context *ctx;
	if (phContext == NULL || phContext->dwUpper != CONTEXT_MARK || phContext->dwLower == 0)
		return SEC_E_INVALID_HANDLE;
	ctx = (Context *)phContext->dwLower;
	free(ctx->user);
	free(ctx->target);
	free(ctx);
	phContext->dwLower = 0;
	phContext->dwUpper = 0;
	return SEC_E_OK;
}

static SECURITY_STATUS FreeContextBuffer(void *pvContextBuffer)
{
	free(pvContextBuffer);
	return SEC_E_OK;
}
