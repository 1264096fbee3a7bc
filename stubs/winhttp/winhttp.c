/*
 * Stand-in for Windows' winhttp.dll (WinHTTP), so that ObnevioHttpClient (007) runs under Mono
 * on Linux. The build of 007 compiles it to libwinhttp.so beside the assembly, where Mono finds
 * it for DllImport("winhttp.dll").
 *
 * It holds only the WinHttp* functions 007 calls and speaks HTTP/1.1 over TCP: one connection
 * per request, no authentication of its own (007 writes its Authorization header itself), no
 * decompression. A request opened with WINHTTP_FLAG_SECURE goes over TLS, handed on to OpenSSL
 * (straight to the server: no caller sets a proxy, so no CONNECT tunnel is made). The server certificate is checked as WinHTTP does when
 * no SECURITY_FLAG_IGNORE_* option is set (007 sets none): its chain must lead to a trusted root
 * of OpenSSL's default store (which the SSL_CERT_FILE and SSL_CERT_DIR environment variables
 * point elsewhere), and it must name the server (DNS name or IP address); otherwise sending fails
 * with ERROR_WINHTTP_SECURE_FAILURE. WinHttpQueryOption answers the server certificate's
 * WINHTTP_CERTIFICATE_INFO (option 32) and its CERT_CONTEXT (option 78, freed by the
 * CertFreeCertificateContext of the crypt32 stand-in).
 * Strings come in as UTF-16 like on Windows and go on the wire one byte per character. A failed
 * call returns FALSE or NULL and leaves the WinHTTP error code in errno, which Mono hands back as
 * the last Win32 error (DllImport SetLastError).
 */
#include <errno.h>
#include <netdb.h>
#include <openssl/err.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HINTERNET;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_WINHTTP_TIMEOUT 12002
#define ERROR_WINHTTP_INVALID_OPTION 12009
#define ERROR_WINHTTP_NAME_NOT_RESOLVED 12007
#define ERROR_WINHTTP_INCORRECT_HANDLE_TYPE 12018
#define ERROR_WINHTTP_INCORRECT_HANDLE_STATE 12019
#define ERROR_WINHTTP_CANNOT_CONNECT 12029
#define ERROR_WINHTTP_CONNECTION_ERROR 12030
#define ERROR_WINHTTP_INVALID_SERVER_RESPONSE 12152
#define ERROR_WINHTTP_SECURE_FAILURE 12175

#define WINHTTP_ACCESS_TYPE_NAMED_PROXY 3
#define WINHTTP_FLAG_SECURE 0x00800000
#define WINHTTP_QUERY_RAW_HEADERS_CRLF 22
#define WINHTTP_OPTION_SECURITY_CERTIFICATE_STRUCT 32
#define WINHTTP_OPTION_SERVER_CERT_CONTEXT 78
#define X509_ASN_ENCODING 1
#define PKCS_7_ASN_ENCODING 0x10000

/* WINHTTP_CERTIFICATE_INFO: FILETIMEs, then strings the caller frees with LocalFree (free()
   under Mono, whose Marshal.FreeHGlobal is g_free). */
typedef struct
{
	uint64_t ftExpiry;
	uint64_t ftStart;
	WCHAR *lpszSubjectInfo;
	WCHAR *lpszIssuerInfo;
	WCHAR *lpszProtocolName;
	WCHAR *lpszSignatureAlgName;
	WCHAR *lpszEncryptionAlgName;
	DWORD dwKeySize;
} CertificateInfo;

/* CERT_CONTEXT; handed out as one block with the encoded certificate after it, so that
   CertFreeCertificateContext frees it with one free(). */
typedef struct
{
	DWORD dwCertEncodingType;
	unsigned char *pbCertEncoded;
	DWORD cbCertEncoded;
	void *pCertInfo;
	void *hCertStore;
} CertContext;

enum { KIND_SESSION = 1, KIND_CONNECT, KIND_REQUEST };

typedef struct Handle
{
	int kind;
	void *callback;
	char *agent;         /* session, copied to its requests */
	char *proxy;         /* "host:port" of a named proxy, or NULL */
	int timeouts[4];     /* resolve, connect, send, receive in ms; 0 or -1 is infinite */
	char *server;        /* connect and request */
	int port;
	char *verb, *path, *version, *referrer, *accept;
	int secure;
	int fd;
	SSL *ssl;            /* the TLS connection of a secure request, once sent */
	char *raw;           /* status line and headers of the response, CRLF separated */
	int head;            /* the response has no body */
	int chunked, inchunk, done;
	long long remaining; /* bytes left of the body or of the current chunk; -1 up to close */
	char buf[16384];
	int bufpos, buflen;
} Handle;

static Handle **handles;
static size_t handleCount, nextHandle;
static pthread_mutex_t handleLock = PTHREAD_MUTEX_INITIALIZER;

static BOOL fail(int code)
{
	errno = code;
	return 0;
}

static void *failp(int code)
{
	errno = code;
	return NULL;
}

/*
 * Handles are indexes into a table, so a closed or foreign handle is refused, not followed. Free
 * slots are taken round the table, so a value just closed is not handed out again at once.
 */
static HINTERNET add_handle(Handle *h)
{
	size_t i, n;
	pthread_mutex_lock(&handleLock);
	for (n = 0, i = nextHandle; n < handleCount && handles[i % handleCount] != NULL; n++, i++)
		;
	i = n < handleCount ? i % handleCount : handleCount;
	if (i == handleCount)
	{
		Handle **grown = realloc(handles, (handleCount + 16) * sizeof(Handle *));
		if (grown == NULL)
		{
			pthread_mutex_unlock(&handleLock);
			return NULL;
		}
		memset(grown + handleCount, 0, 16 * sizeof(Handle *));
		handles = grown;
		handleCount += 16;
	}
	handles[i] = h;
	nextHandle = i + 1;
	pthread_mutex_unlock(&handleLock);
	return (HINTERNET)(uintptr_t)(i + 1);
}

static Handle *get_handle(HINTERNET hInternet, int kind)
{
	uintptr_t i = (uintptr_t)hInternet;
	Handle *h = NULL;
	pthread_mutex_lock(&handleLock);
	if (i >= 1 && i <= handleCount)
		h = handles[i - 1];
	pthread_mutex_unlock(&handleLock);
	if (h == NULL)
		errno = ERROR_INVALID_HANDLE;
	else if (kind != 0 && h->kind != kind)
	{
		errno = ERROR_WINHTTP_INCORRECT_HANDLE_TYPE;
		h = NULL;
	}
	return h;
}

static Handle *new_handle(int kind)
{
	Handle *h = calloc(1, sizeof(Handle));
	if (h != NULL)
	{
		h->kind = kind;
		h->fd = -1;
	}
	return h;
}

static char *narrow(const WCHAR *s, long len)
{
	char *r;
	long i;
	if (s == NULL)
		return NULL;
	if (len < 0)
		for (len = 0; s[len] != 0; len++)
			;
	r = malloc(len + 1);
	for (i = 0; i < len; i++)
		r[i] = (char)s[i];
	r[len] = 0;
	return r;
}

static char *copy(const char *s)
{
	return s == NULL ? NULL : strdup(s);
}

HINTERNET WinHttpOpen(const WCHAR *pszAgentW, DWORD dwAccessType, const WCHAR *pszProxyW,
	const WCHAR *pszProxyBypassW, DWORD dwFlags)
{
	Handle *h = new_handle(KIND_SESSION);
	h->agent = narrow(pszAgentW, -1);
	if (dwAccessType == WINHTTP_ACCESS_TYPE_NAMED_PROXY && pszProxyW != NULL)
	{
		/* "http=host:port" or a list: the first entry is used. */
		char *p = narrow(pszProxyW, -1), *s = strchr(p, '=');
		h->proxy = strdup(s != NULL ? s + 1 : p);
		free(p);
		h->proxy[strcspn(h->proxy, "; ")] = 0;
	}
	h->timeouts[0] = 0;
	h->timeouts[1] = 60000;
	h->timeouts[2] = 30000;
	h->timeouts[3] = 30000;
	return add_handle(h);
}

BOOL WinHttpSetTimeouts(HINTERNET hInternet, int nResolveTimeout, int nConnectTimeout,
	int nSendTimeout, int nReceiveTimeout)
{
	Handle *h = get_handle(hInternet, 0);
	if (h == NULL)
		return 0;
	if (h->kind == KIND_CONNECT)
		return fail(ERROR_WINHTTP_INCORRECT_HANDLE_TYPE);
	if (nResolveTimeout < -1 || nConnectTimeout < -1 || nSendTimeout < -1 || nReceiveTimeout < -1)
		return fail(ERROR_INVALID_PARAMETER);
	h->timeouts[0] = nResolveTimeout;
	h->timeouts[1] = nConnectTimeout;
	h->timeouts[2] = nSendTimeout;
	h->timeouts[3] = nReceiveTimeout;
	return 1;
}

HINTERNET WinHttpConnect(HINTERNET hSession, const WCHAR *pswzServerName, uint16_t nServerPort,
	DWORD dwReserved)
{
	Handle *s = get_handle(hSession, KIND_SESSION), *h;
	if (s == NULL)
		return NULL;
	if (pswzServerName == NULL || pswzServerName[0] == 0)
		return failp(ERROR_INVALID_PARAMETER);
	h = new_handle(KIND_CONNECT);
	h->agent = copy(s->agent);
	h->proxy = copy(s->proxy);
	memcpy(h->timeouts, s->timeouts, sizeof(h->timeouts));
	h->server = narrow(pswzServerName, -1);
	h->port = nServerPort;
	return add_handle(h);
}

HINTERNET WinHttpOpenRequest(HINTERNET hConnect, const WCHAR *pwszVerb, const WCHAR *pwszObjectName,
	const WCHAR *pwszVersion, const WCHAR *pwszReferrer, const WCHAR **ppwszAcceptTypes, DWORD dwFlags)
{
	Handle *c = get_handle(hConnect, KIND_CONNECT), *h;
	size_t n = 0;
	int i;
	if (c == NULL)
		return NULL;
	h = new_handle(KIND_REQUEST);
	h->agent = copy(c->agent);
	h->proxy = copy(c->proxy);
	memcpy(h->timeouts, c->timeouts, sizeof(h->timeouts));
	h->server = copy(c->server);
	h->secure = (dwFlags & WINHTTP_FLAG_SECURE) != 0;
	h->port = c->port != 0 ? c->port : (h->secure ? 443 : 80);
	h->verb = pwszVerb != NULL ? narrow(pwszVerb, -1) : strdup("GET");
	h->path = pwszObjectName != NULL ? narrow(pwszObjectName, -1) : strdup("/");
	h->version = pwszVersion != NULL ? narrow(pwszVersion, -1) : strdup("HTTP/1.1");
	h->referrer = narrow(pwszReferrer, -1);
	for (i = 0; ppwszAcceptTypes != NULL && ppwszAcceptTypes[i] != NULL; i++)
	{
		char *t = narrow(ppwszAcceptTypes[i], -1);
		h->accept = realloc(h->accept, n + strlen(t) + 3);
		n += sprintf(h->accept + n, "%s%s", n > 0 ? ", " : "", t);
		free(t);
	}
	return add_handle(h);
}

static void set_timeout(int fd, int option, int ms)
{
	struct timeval tv;
	tv.tv_sec = ms > 0 ? ms / 1000 : 0;
	tv.tv_usec = ms > 0 ? (ms % 1000) * 1000 : 0;
	setsockopt(fd, SOL_SOCKET, option, &tv, sizeof(tv));
}

/* connect() interrupted by a signal (Mono's garbage collector sends them) goes on in the
   background: wait for it to finish and take its result. */
static int connect_fd(int fd, const struct sockaddr *addr, socklen_t length, int ms)
{
	struct pollfd p;
	int error = 0, n;
	socklen_t size = sizeof(error);
	if (connect(fd, addr, length) == 0)
		return 0;
	if (errno != EINTR)
		return -1;
	p.fd = fd;
	p.events = POLLOUT;
	do
		n = poll(&p, 1, ms > 0 ? ms : -1);
	while (n < 0 && errno == EINTR);
	if (n == 0)
		errno = EINPROGRESS;
	else if (n > 0 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &size) == 0 && error == 0)
		return 0;
	else if (n > 0)
		errno = error;
	return -1;
}

static int io_error(void)
{
	return (errno == EAGAIN || errno == EWOULDBLOCK || errno == EINPROGRESS) ? ERROR_WINHTTP_TIMEOUT : ERROR_WINHTTP_CONNECTION_ERROR;
}

static int open_socket(Handle *r)
{
	struct addrinfo hints, *list, *ai;
	char host[512], service[16];
	const char *target = r->server;
	int port = r->port;
	if (r->proxy != NULL)
	{
		char *colon;
		snprintf(host, sizeof(host), "%s", r->proxy);
		colon = strrchr(host, ':');
		port = 80;
		if (colon != NULL)
		{
			*colon = 0;
			port = atoi(colon + 1);
		}
		target = host;
	}
	snprintf(service, sizeof(service), "%d", port);
	memset(&hints, 0, sizeof(hints));
	hints.ai_family = AF_UNSPEC;
	hints.ai_socktype = SOCK_STREAM;
	if (getaddrinfo(target, service, &hints, &list) != 0)
		return ERROR_WINHTTP_NAME_NOT_RESOLVED;
	for (ai = list; ai != NULL; ai = ai->ai_next)
	{
		int fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
		if (fd < 0)
			continue;
		/* On Linux the send timeout also bounds connect(). */
		set_timeout(fd, SO_SNDTIMEO, r->timeouts[1]);
		if (connect_fd(fd, ai->ai_addr, ai->ai_addrlen, r->timeouts[1]) == 0)
		{
			set_timeout(fd, SO_SNDTIMEO, r->timeouts[2]);
			set_timeout(fd, SO_RCVTIMEO, r->timeouts[3]);
			r->fd = fd;
			break;
		}
		close(fd);
	}
	freeaddrinfo(list);
	return r->fd >= 0 ? 0 : (errno == EINPROGRESS || errno == EAGAIN) ? ERROR_WINHTTP_TIMEOUT : ERROR_WINHTTP_CANNOT_CONNECT;
}

static int send_all(Handle *r, const char *data, size_t length)
{
	while (length > 0)
	{
		ssize_t n;
		errno = 0;
		if (r->ssl != NULL)
			n = SSL_write(r->ssl, data, length > 65536 ? 65536 : (int)length);
		else
			n = send(r->fd, data, length, MSG_NOSIGNAL);
		if (n <= 0)
		{
			if (errno == EINTR)
				continue;
			return io_error();
		}
		data += n;
		length -= n;
	}
	return 0;
}

/* Whether a header block holds a line starting with the given name and a colon. */
static int has_header(const char *headers, const char *name)
{
	size_t n = strlen(name);
	const char *line = headers;
	while (line != NULL && *line != 0)
	{
		if (strncasecmp(line, name, n) == 0 && line[n] == ':')
			return 1;
		line = strchr(line, '\n');
		if (line != NULL)
			line++;
	}
	return 0;
}

/* Starts TLS on the connected socket and checks the server certificate: 0, or the WinHTTP error. */
static int start_tls(Handle *r)
{
	SSL_CTX *context = SSL_CTX_new(TLS_client_method());
	int result;
	if (context == NULL)
		return ERROR_WINHTTP_SECURE_FAILURE;
	/* The store is read for each connection, so SSL_CERT_FILE as it is now counts. */
	SSL_CTX_set_default_verify_paths(context);
	SSL_CTX_set_verify(context, SSL_VERIFY_PEER, NULL);
	/* A server may close without close_notify: that ends a body read up to the close. */
	SSL_CTX_set_options(context, SSL_OP_IGNORE_UNEXPECTED_EOF);
	r->ssl = SSL_new(context);
	SSL_CTX_free(context);
	if (r->ssl == NULL)
		return ERROR_WINHTTP_SECURE_FAILURE;
	/* The certificate must name the server: an IP address as an IP address, else as a DNS name. */
	if (!X509_VERIFY_PARAM_set1_ip_asc(SSL_get0_param(r->ssl), r->server))
	{
		SSL_set_tlsext_host_name(r->ssl, r->server);
		SSL_set1_host(r->ssl, r->server);
	}
	SSL_set_fd(r->ssl, r->fd);
	do
	{
		errno = 0;
		result = SSL_connect(r->ssl);
	}
	while (result <= 0 && errno == EINTR);
	ERR_clear_error();
	if (result == 1)
		return 0;
	return (errno == EAGAIN || errno == EWOULDBLOCK) ? ERROR_WINHTTP_TIMEOUT : ERROR_WINHTTP_SECURE_FAILURE;
}

static void reset_response(Handle *r)
{
	if (r->ssl != NULL)
		SSL_free(r->ssl);
	r->ssl = NULL;
	if (r->fd >= 0)
		close(r->fd);
	r->fd = -1;
	free(r->raw);
	r->raw = NULL;
	r->bufpos = r->buflen = 0;
	r->done = r->chunked = r->inchunk = r->head = 0;
}

BOOL WinHttpSendRequest(HINTERNET hRequest, const WCHAR *lpszHeaders, DWORD dwHeadersLength,
	const void *lpOptional, DWORD dwOptionalLength, DWORD dwTotalLength, uintptr_t dwContext)
{
	Handle *r = get_handle(hRequest, KIND_REQUEST);
	char *headers, *text;
	size_t size, n;
	long long length;
	int error;
	if (r == NULL)
		return 0;
	reset_response(r);
	error = open_socket(r);
	if (error == 0 && r->secure)
		error = start_tls(r);
	if (error != 0)
	{
		reset_response(r);
		return fail(error);
	}
	headers = lpszHeaders != NULL ? narrow(lpszHeaders, dwHeadersLength == (DWORD)-1 ? -1 : (long)dwHeadersLength) : strdup("");
	length = dwTotalLength > dwOptionalLength ? dwTotalLength : dwOptionalLength;
	size = strlen(headers) + strlen(r->verb) + strlen(r->path) + strlen(r->server) + 512
		+ (r->agent ? strlen(r->agent) : 0) + (r->referrer ? strlen(r->referrer) : 0) + (r->accept ? strlen(r->accept) : 0);
	text = malloc(size);
	n = 0;
	if (r->proxy != NULL)
		n += sprintf(text + n, "%s http://%s:%d%s %s\r\n", r->verb, r->server, r->port, r->path, r->version);
	else
		n += sprintf(text + n, "%s %s %s\r\n", r->verb, r->path, r->version);
	/* A header the caller gives is sent as given and not a second time. */
	if (!has_header(headers, "Host"))
		n += sprintf(text + n, r->port == (r->secure ? 443 : 80) ? "Host: %s\r\n" : "Host: %s:%d\r\n", r->server, r->port);
	if (r->agent != NULL && r->agent[0] != 0 && !has_header(headers, "User-Agent"))
		n += sprintf(text + n, "User-Agent: %s\r\n", r->agent);
	if (r->referrer != NULL && !has_header(headers, "Referer"))
		n += sprintf(text + n, "Referer: %s\r\n", r->referrer);
	if (r->accept != NULL && !has_header(headers, "Accept"))
		n += sprintf(text + n, "Accept: %s\r\n", r->accept);
	if (!has_header(headers, "Content-Length") && !has_header(headers, "Transfer-Encoding")
		&& (length > 0 || strcmp(r->verb, "POST") == 0 || strcmp(r->verb, "PUT") == 0))
		n += sprintf(text + n, "Content-Length: %lld\r\n", length);
	n += sprintf(text + n, "%s", headers);
	if (headers[0] != 0 && (n < 2 || text[n - 1] != '\n'))
		n += sprintf(text + n, "\r\n");
	n += sprintf(text + n, "\r\n");
	free(headers);
	error = send_all(r, text, n);
	free(text);
	if (error == 0 && dwOptionalLength > 0)
		error = send_all(r, lpOptional, dwOptionalLength);
	if (error != 0)
	{
		reset_response(r);
		return fail(error);
	}
	return 1;
}

BOOL WinHttpWriteData(HINTERNET hRequest, const void *lpBuffer, DWORD dwNumberOfBytesToWrite,
	DWORD *lpdwNumberOfBytesWritten)
{
	Handle *r = get_handle(hRequest, KIND_REQUEST);
	int error;
	if (r == NULL)
		return 0;
	if (r->fd < 0 || r->raw != NULL)
		return fail(ERROR_WINHTTP_INCORRECT_HANDLE_STATE);
	error = send_all(r, lpBuffer, dwNumberOfBytesToWrite);
	if (error != 0)
		return fail(error);
	if (lpdwNumberOfBytesWritten != NULL)
		*lpdwNumberOfBytesWritten = dwNumberOfBytesToWrite;
	return 1;
}

/* Makes buffered bytes available: 1, 0 at the end of the stream, or -1 with the error in errno. */
static int fill(Handle *r)
{
	ssize_t n;
	if (r->bufpos < r->buflen)
		return 1;
	do
	{
		errno = 0;
		if (r->ssl == NULL)
			n = recv(r->fd, r->buf, sizeof(r->buf), 0);
		else if ((n = SSL_read(r->ssl, r->buf, sizeof(r->buf))) <= 0)
			n = SSL_get_error(r->ssl, (int)n) == SSL_ERROR_ZERO_RETURN ? 0 : -1;
	}
	while (n < 0 && errno == EINTR);
	if (n < 0)
	{
		errno = io_error();
		return -1;
	}
	r->bufpos = 0;
	r->buflen = (int)n;
	return n > 0;
}

/* Reads one line without its CRLF; 1, or 0 with the error in errno. */
static int read_line(Handle *r, char *line, size_t max)
{
	size_t n = 0;
	for (;;)
	{
		int more = fill(r);
		char c;
		if (more <= 0)
		{
			if (more == 0)
				errno = ERROR_WINHTTP_INVALID_SERVER_RESPONSE;
			return 0;
		}
		c = r->buf[r->bufpos++];
		if (c == '\n')
			break;
		if (n + 1 >= max)
		{
			errno = ERROR_WINHTTP_INVALID_SERVER_RESPONSE;
			return 0;
		}
		line[n++] = c;
	}
	if (n > 0 && line[n - 1] == '\r')
		n--;
	line[n] = 0;
	return 1;
}

BOOL WinHttpReceiveResponse(HINTERNET hRequest, void *lpReserved)
{
	Handle *r = get_handle(hRequest, KIND_REQUEST);
	char line[8192];
	int status;
	if (r == NULL)
		return 0;
	if (r->fd < 0 || r->raw != NULL)
		return fail(ERROR_WINHTTP_INCORRECT_HANDLE_STATE);
	do
	{
		size_t size = 0;
		free(r->raw);
		r->raw = NULL;
		r->remaining = -1;
		r->chunked = 0;
		for (;;)
		{
			if (!read_line(r, line, sizeof(line)))
			{
				int error = errno;
				free(r->raw);
				r->raw = NULL;
				return fail(error);
			}
			r->raw = realloc(r->raw, size + strlen(line) + 5);
			size += sprintf(r->raw + size, "%s\r\n", line);
			if (line[0] == 0)
				break;
			if (strncasecmp(line, "Content-Length:", 15) == 0)
				r->remaining = atoll(line + 15);
			else if (strncasecmp(line, "Transfer-Encoding:", 18) == 0 && strstr(line, "chunked") != NULL)
				r->chunked = 1;
		}
		if (sscanf(r->raw, "HTTP/%*d.%*d %d", &status) != 1)
		{
			free(r->raw);
			r->raw = NULL;
			return fail(ERROR_WINHTTP_INVALID_SERVER_RESPONSE);
		}
	}
	/* Interim answers such as 100 Continue are skipped. */
	while (status >= 100 && status < 200);
	if (r->chunked)
		r->remaining = 0;
	r->done = strcmp(r->verb, "HEAD") == 0 || status == 204 || status == 304 || (!r->chunked && r->remaining == 0);
	return 1;
}

BOOL WinHttpQueryHeaders(HINTERNET hRequest, DWORD dwInfoLevel, const WCHAR *pwszName, void *lpBuffer,
	DWORD *lpdwBufferLength, DWORD *lpdwIndex)
{
	Handle *r = get_handle(hRequest, KIND_REQUEST);
	size_t length, i;
	if (r == NULL)
		return 0;
	if (r->raw == NULL)
		return fail(ERROR_WINHTTP_INCORRECT_HANDLE_STATE);
	if (dwInfoLevel != WINHTTP_QUERY_RAW_HEADERS_CRLF || lpdwBufferLength == NULL)
		return fail(ERROR_INVALID_PARAMETER);
	length = strlen(r->raw);
	if (lpBuffer == NULL || *lpdwBufferLength < (length + 1) * sizeof(WCHAR))
	{
		*lpdwBufferLength = (DWORD)((length + 1) * sizeof(WCHAR));
		return fail(ERROR_INSUFFICIENT_BUFFER);
	}
	for (i = 0; i <= length; i++)
		((WCHAR *)lpBuffer)[i] = (unsigned char)r->raw[i];
	*lpdwBufferLength = (DWORD)(length * sizeof(WCHAR));
	return 1;
}

BOOL WinHttpReadData(HINTERNET hRequest, void *lpBuffer, DWORD dwNumberOfBytesToRead, DWORD *lpdwNumberOfBytesRead)
{
	Handle *r = get_handle(hRequest, KIND_REQUEST);
	char line[1024];
	long long take;
	int more;
	if (r == NULL)
		return 0;
	if (r->raw == NULL)
		return fail(ERROR_WINHTTP_INCORRECT_HANDLE_STATE);
	*lpdwNumberOfBytesRead = 0;
	if (r->done || dwNumberOfBytesToRead == 0)
		return 1;
	if (r->chunked && r->remaining == 0)
	{
		/* The CRLF that ends the previous chunk, then the size line of the next one. */
		if ((r->inchunk && !read_line(r, line, sizeof(line))) || !read_line(r, line, sizeof(line)))
			return fail(errno);
		r->remaining = strtoll(line, NULL, 16);
		r->inchunk = 1;
		if (r->remaining <= 0)
		{
			/* Trailer lines up to the empty one end the body. */
			do
				if (!read_line(r, line, sizeof(line)))
					return fail(errno);
			while (line[0] != 0);
			r->done = 1;
			return 1;
		}
	}
	more = fill(r);
	if (more < 0)
		return fail(errno);
	if (more == 0)
	{
		if (r->remaining >= 0)
			return fail(ERROR_WINHTTP_INVALID_SERVER_RESPONSE);
		r->done = 1;
		return 1;
	}
	take = r->buflen - r->bufpos;
	if (take > dwNumberOfBytesToRead)
		take = dwNumberOfBytesToRead;
	if (r->remaining >= 0 && take > r->remaining)
		take = r->remaining;
	memcpy(lpBuffer, r->buf + r->bufpos, (size_t)take);
	r->bufpos += (int)take;
	if (r->remaining >= 0)
	{
		r->remaining -= take;
		if (!r->chunked && r->remaining == 0)
			r->done = 1;
	}
	*lpdwNumberOfBytesRead = (DWORD)take;
	return 1;
}

/* A UTF-16 copy of UTF-8 text, allocated with malloc. */
static WCHAR *widen(const char *s, size_t length)
{
	WCHAR *w = malloc((length + 1) * sizeof(WCHAR)), *p = w;
	size_t i = 0;
	while (i < length)
	{
		unsigned char c = (unsigned char)s[i++];
		int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		uint32_t u = extra == 0 ? c : c & (0x3F >> extra);
		for (; extra > 0 && i < length; extra--)
			u = (u << 6) | (s[i++] & 0x3F);
		if (u >= 0x10000)
		{
			*p++ = (WCHAR)(0xD800 + ((u - 0x10000) >> 10));
			*p++ = (WCHAR)(0xDC00 + ((u - 0x10000) & 0x3FF));
		}
		else
			*p++ = (WCHAR)u;
	}
	*p = 0;
	return w;
}

static WCHAR *widen_text(const char *s)
{
	return s == NULL ? widen("", 0) : widen(s, strlen(s));
}

/* A distinguished name as .NET's X509Certificate.Subject writes one: "CN=name, O=org". */
static WCHAR *name_text(const X509_NAME *name)
{
	BIO *bio = BIO_new(BIO_s_mem());
	char *text;
	long length;
	WCHAR *w;
	X509_NAME_print_ex(bio, name, 0, (XN_FLAG_RFC2253 & ~XN_FLAG_SEP_MASK & ~ASN1_STRFLGS_ESC_MSB) | XN_FLAG_SEP_CPLUS_SPC);
	length = BIO_get_mem_data(bio, &text);
	w = widen(text, (size_t)length);
	BIO_free(bio);
	return w;
}

/* A certificate time as a FILETIME: 100-nanosecond steps since 1601, UTC. */
static uint64_t filetime(const ASN1_TIME *t)
{
	struct tm tm;
	memset(&tm, 0, sizeof(tm));
	ASN1_TIME_to_tm(t, &tm);
	return (uint64_t)(((int64_t)timegm(&tm) + 11644473600LL) * 10000000LL);
}

/* Answers the two options 007 reads: the server certificate of a secure request once sent. */
BOOL WinHttpQueryOption(HINTERNET hInternet, DWORD dwOption, void *lpBuffer, DWORD *lpdwBufferLength)
{
	Handle *r = get_handle(hInternet, 0);
	DWORD size;
	X509 *cert;
	if (r == NULL)
		return 0;
	if (lpdwBufferLength == NULL)
		return fail(ERROR_INVALID_PARAMETER);
	if (dwOption == WINHTTP_OPTION_SECURITY_CERTIFICATE_STRUCT)
		size = sizeof(CertificateInfo);
	else if (dwOption == WINHTTP_OPTION_SERVER_CERT_CONTEXT)
		size = sizeof(CertContext *);
	else
		return fail(ERROR_WINHTTP_INVALID_OPTION);
	if (r->kind != KIND_REQUEST)
		return fail(ERROR_WINHTTP_INCORRECT_HANDLE_TYPE);
	if (lpBuffer == NULL || *lpdwBufferLength < size)
	{
		*lpdwBufferLength = size;
		return fail(ERROR_INSUFFICIENT_BUFFER);
	}
	cert = r->ssl != NULL ? SSL_get1_peer_certificate(r->ssl) : NULL;
	if (cert == NULL)
		return fail(ERROR_WINHTTP_INCORRECT_HANDLE_STATE);
	if (dwOption == WINHTTP_OPTION_SECURITY_CERTIFICATE_STRUCT)
	{
		CertificateInfo *info = lpBuffer;
		const SSL_CIPHER *cipher = SSL_get_current_cipher(r->ssl);
		info->ftExpiry = filetime(X509_get0_notAfter(cert));
		info->ftStart = filetime(X509_get0_notBefore(cert));
		info->lpszSubjectInfo = name_text(X509_get_subject_name(cert));
		info->lpszIssuerInfo = name_text(X509_get_issuer_name(cert));
		info->lpszProtocolName = widen_text(SSL_get_version(r->ssl));
		info->lpszSignatureAlgName = widen_text(OBJ_nid2ln(X509_get_signature_nid(cert)));
		info->lpszEncryptionAlgName = widen_text(OBJ_nid2ln(SSL_CIPHER_get_cipher_nid(cipher)));
		info->dwKeySize = (DWORD)SSL_CIPHER_get_bits(cipher, NULL);
	}
	else
	{
		int length = i2d_X509(cert, NULL);
		CertContext *context = calloc(1, sizeof(CertContext) + (length > 0 ? length : 0));
		unsigned char *p = (unsigned char *)(context + 1);
		context->dwCertEncodingType = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING;
		context->pbCertEncoded = p;
		context->cbCertEncoded = (DWORD)i2d_X509(cert, &p);
		*(CertContext **)lpBuffer = context;
	}
	X509_free(cert);
	*lpdwBufferLength = size;
	return 1;
}

void *WinHttpSetStatusCallback(HINTERNET hInternet, void *lpfnInternetCallback, DWORD dwNotificationFlags,
	uintptr_t dwReserved)
{
	Handle *h = get_handle(hInternet, 0);
	void *previous;
	if (h == NULL)
		return (void *)(intptr_t)-1;
	previous = h->callback;
	h->callback = lpfnInternetCallback;
	return previous;
}

BOOL WinHttpCloseHandle(HINTERNET hInternet)
{
	uintptr_t i = (uintptr_t)hInternet;
	Handle *h = NULL;
	pthread_mutex_lock(&handleLock);
	if (i >= 1 && i <= handleCount)
	{
		h = handles[i - 1];
		handles[i - 1] = NULL;
	}
	pthread_mutex_unlock(&handleLock);
	if (h == NULL)
		return fail(ERROR_INVALID_HANDLE);
	reset_response(h);
	free(h->agent);
	free(h->proxy);
	free(h->server);
	free(h->verb);
	free(h->path);
	free(h->version);
	free(h->referrer);
	free(h->accept);
	free(h);
	return 1;
}
