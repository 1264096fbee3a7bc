/*
 * Collects the constants and stateless helpers that the repository client shares for its
 * HTTP/WebDAV-style protocol. The constants cover ports, timeouts, feature and protocol strings,
 * paths, headers and XML names. The helpers build repository URLs from a Session, swap path
 * separators, format lock tokens, classify characters, and validate or parse host names. They also
 * turn server responses into exceptions. DecodeError(HttpResponse) reads the X-LF-ErrorCode header
 * through DecodeErrorCode, maps it with DecodeError(status, code), then attaches any
 * X-LF-ErrorStrings text. CheckMultiStatusError throws whatever DecodeMultiStatusError finds in a
 * multistatus XML body. The class holds no mutable state, so its methods can be called in any
 * order.
 */
using System;
using System.Xml;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using Obnevio.RepositoryAccess.Common;
using Obnevio.HttpClient;
using System.Net;
using Obnevio.I18n;
using Obnevio.RepositoryAccess.Records;

namespace Obnevio.RepositoryAccess
{
    using Hex = System.Int32;
    using System.Security;

    // Utility functions for the RepositoryAccess implementation
    internal static class ProtocolUtil
    {
        // Default ports
        public const Int32 DEFAULT_PORT = 80;
        public const Int32 DEFAULT_PORT_2 = 5050;
        /// <summary>
        /// Of these ports, only DEFAULT_PORT and DEFAULT_SECURE_PORT are read in this class, by
        /// GetRepositoryHref, to decide whether the port number may be left out of the URL.
        /// </summary>
        public const Int32 DEFAULT_SECURE_PORT = 443;
        public const Int32 DEFAULT_NOTIFICATION_PORT = 5051;
        public const Int32 DEFAULT_CATALOG_PORT = 5053;
        public const Int32 DEFAULT_LFAPI_PORT = 1888;

        // HTTP extension features
        public const String FEATURE_MULTIPART_BRIEFCASES = "multipart-briefcases";
        public const String FEATURE_MULTIPART_EDOCS = "multipart-edocs";
        public const String FEATURE_LDAP_TRUSTEES = "ldap-trustees";

        public const String FEATURE_ROW_NUMBER_FOR_NAME = "x-rownum";
        public const String FEATURE_ENCRYPTED_BRIEFCASES = "encrypted-briefcases";
        public const String FEATURE_MULTIPART_IMPORTED_BRIEFCASES = "multipart-imported-briefcases";

        public const String FEATURE_64BIT_RECYCLEBIN_INT = "recbinlst-64bitint";

        public const String FEATURE_MULTI_COLUMN_SORT = "multi-column-sort";

        // X-LF-RepositoryAccessProtocols
        public const String PROTOCOL_VERSIONS = "report=3,2,1;lst=6,5,4,3,2,1";

        // Lfc-Nodeprotocol
        public const String LRNP_VERSION = "LRNP/1.1";
        
        // WMI connection timeout (in seconds)
        public const Int32 WMI_CONNECT_TIMEOUT = 15;

        // HTTP socket timeout (in seconds)
        public const Int32 HTTP_SEND_TIMEOUT = 45;
        /// <summary>
        /// The receive timeout of 900 seconds is 15 minutes, twenty times the 45-second send
        /// timeout.
        /// </summary>
        public const Int32 HTTP_RECEIVE_TIMEOUT = 900;

        // Login timeout (in seconds)
        public const Int32 LOGIN_TIMEOUT = 20;

        // SendPing timeout (in seconds)
        public const Int32 PING_TIMEOUT = 2;

        // RefreshLock timeout (in seconds)
        public const Int32 LOCK_REFRESH_TIMEOUT = 2;

        /// <summary>
        /// Hex is the alias for Int32 declared above, so these two magic values are ordinary signed
        /// 32-bit integers.
        /// </summary>
        public const Hex ENTRY_LIST_MAGIC = 0x0201FA02;
        public const Hex REPORT_MAGIC = 0x02A9515B;
        public const Byte REPORT_DELIMITER = 0xCE;

        public const Int32 ROOT_FOLDER_ID = 1;

        // Paths, query keys, headers and values of the protocol
        public const String PathLfPrefix = "/+LF";
        /// <summary>
        /// These paths repeat the PathLfPrefix text literally instead of building on it, so
        /// changing PathLfPrefix does not change them.
        /// </summary>
        public const String PATH_searchplan = "/+LF/searchplan";
        public const String PATH_tsa = "/+LF/timestampauthority";
        public const String PATH_volcksum = "/+LF/volcksum";
        public const String CutoffCriterionStem = "/coffcrit";
        public const String IdQueryKey = "id";
        public const String OpQueryKey = "op";
        public const String TocIdQuery = "tocid";
        public const String NameSuggestionOp = "suggestname";
        public const String XmlContentType = "application/xml; charset=\"utf-8\"";
        public const String HDR_LF_ID = "X-LF-ID";
        public const String HDR_OVERWRITE = "Overwrite";
        public const String SubTokensHeader = "X-LF-Substitute-Tokens";
        public const String HTTP_LOCATION = "Location";
        public const String HTTP_DESTINATION = "Destination";
        /// <summary>
        /// True and false travel as the single letters "T" and "F"; NoValue has the same text as
        /// OVERWRITE_FALSE.
        /// </summary>
        public const String OVERWRITE_TRUE = "T";
        public const String OVERWRITE_FALSE = "F";
        public const String NoValue = "F";
        public const String XMLBOOL_TRUE = "T";
        /// <summary>
        /// "R" is the .NET standard format specifier that produces an RFC 1123 date string, for use
        /// with DateTime.ToString.
        /// </summary>
        public const String RFC1123FMT = "R";
        public const String VOLTYPE_PHYSICAL = "physical";
        public const String VOLTYPE_LOGICAL = "logical";

        // Element and attribute names of the protocol (all in XmlUtil.LfNamespace)
        public const String CR_ATTR_name = "name";
        public const String CR_PROP_volume = "volume";
        public const String CR_PROP_id = "id";
        public const String CR_PROP_localid = "localid";
        public const String CR_PROP_voltype = "voltype";
        public const String CR_PROP_volflags = "volflags";
        public const String CR_PROP_ismounted = "ismounted";
        public const String CR_PROP_islocked = "islocked";
        public const String CR_PROP_fpath = "fpath";
        public const String CR_PROP_rpath = "rpath";
        public const String CR_PROP_sourceid = "sourceid";
        public const String CR_PROP_maxsize = "maxsize";
        public const String CR_PROP_clearpasswords = "clearpasswords";
        public const String CR_PROP_rolloverschedule = "rolloverschedule";
        public const String CR_PROP_rolloverunit = "rolloverunit";
        public const String CR_PROP_rolloverbasedate = "rolloverbasedate";
        public const String CR_PROP_rolloverdate = "rolloverdate";
        public const String ColElem = "col";
        public const String IdElem = "id";
        public const String NameElem = "name";
        public const String Enable = "enabled";
        public const String TSAProfile = "tsaprofile";
        public const String TSADLLElem = "dllpath";
        public const String TSAStoreNameElem = "storename";
        public const String TSAThumbPrintElem = "thumbprint";
        public const String TSAPathElem = "tsapath";
        public const String TSATimeoutElem = "timeout";
        public const String DocumentSignatureElem = "documentsignature";
        public const String DigitalTimestampElem = "digitaltimestamp";
        public const String SignatureValueElem = "signaturevalue";
        public const String DigitalTimestampDataElem = "digitaltimestampdata";
        public const String CutoffTimeElem = "cutofftime";
        public const String SqlDatabaseElem = "sqldatabase";
        public const String SqlDriverElem = "sqldriver";
        public const String SqlServerNameElem = "datasource";
        public const String SqlDatabaseNameElem = "sqldatabasename";
        public const String SqlUserNameElem = "sqlusername";
        public const String SqlTrustedAuthElem = "sqltrustedauth";
        public const String CryptoKeyCol = "lfkeycollection";
        public const String CryptoKeyElem = "cryptokey";
        public const String CertifateElem = "cert";
        public const String VersionAttribute = "version";
        /// <summary>
        /// NameAttribute, NameElem and CR_ATTR_name all hold "name", and IdElem and CR_PROP_id both
        /// hold "id", so these constants are interchangeable on the wire.
        /// </summary>
        public const String NameAttribute = "name";
        public const String Page = "page";
        public const String PageId = "pageid";
        public const String Flags = "flags";
        public const String Mask = "mask";
        public const String Language = "language";
        public const String PublicStamp = "publicstamp";
        public const String PersonalStamp = "personalstamp";
        public const String StampData = "stampdata";
        public const String StampOwnerSid = "ownersid";

        /// <summary>
        /// Uri.EscapeDataString leaves '.' alone because it is unreserved, so the Replace forces it
        /// to "%2e", for example "a.b c" becomes "a%2eb%20c"; the dot escape is lowercase while the
        /// library's escapes are uppercase.
        /// </summary>
        public static String EscapeDataString(String name)
        {
            // The name we get as a Web Folders name is also URL escaped.
            // Added to escape "." per file path restrictions.
            return Uri.EscapeDataString(name).Replace(".", "%2e");
        }

        /// <summary>
        /// This decodes "%2e" as well as the library escapes, so it undoes EscapeDataString;
        /// DecodeError also uses it on the X-LF-ErrorStrings header.
        /// </summary>
        public static String UnescapeDataString(String name)
        {
            return Uri.UnescapeDataString(name);
        }

        /// <summary>
        /// Unlike GetRepositoryHref, this uses ServerName as given, not its IDN form, and never
        /// adds a port, so a non-default port is dropped from the result.
        /// </summary>
        public static String GetServerHref(Session session)
        {
            return (session.IsSecure ? "https://" : "http://") + session.Repository.ServerName + "/lf";
        }

        public static String GetRepositoryHref(Session session)
        {
            if (!session.IsSecure)
            {
                if (session.Repository.Port != DEFAULT_PORT)
                {
                    return "http://" + session.Repository.GetIdnName() + ":" + session.Repository.Port.ToString(CultureInfo.InvariantCulture) + "/lf";
                }
                return "http://" + session.Repository.GetIdnName() + "/lf";
            }
            else
            {
                if (session.Repository.SecurePort != DEFAULT_SECURE_PORT)
                {
                    return "https://" + session.Repository.GetIdnName() + ":" + session.Repository.SecurePort.ToString(CultureInfo.InvariantCulture) + "/lf";
                }
                return "https://" + session.Repository.GetIdnName() + "/lf";
            }
        }

        /// <summary>
        /// Swaps every backslash for a slash and every slash for a backslash in one pass, so
        /// "\\A\\B/C" becomes "/A/B\\C"; ToUserPath applies the same swap, so applying either
        /// method twice restores the input.
        /// </summary>
        public static String ToProtocolPath(String path)
        {
            StringBuilder pathBuf = new StringBuilder(path.Length);
            for (int i = 0; i < path.Length; i++)
            {
                char c = path[i];
                if (c == '\\')
                    pathBuf.Append('/');
                else if (c == '/')
                    pathBuf.Append('\\');
                else
                    pathBuf.Append(c);
            }
            return pathBuf.ToString();
        }
        
        /// <summary>
        /// This uses the same mapping as ToProtocolPath; the two names only record which direction
        /// the caller means.
        /// </summary>
        public static String ToUserPath(String path)
        {
            StringBuilder pathBuf = new StringBuilder(path.Length);
            for (int i = 0; i < path.Length; i++)
            {
                char c = path[i];
                if (c == '/')
                    pathBuf.Append('\\');
                else if (c == '\\')
                    pathBuf.Append('/');
                else
                    pathBuf.Append(c);
            }
            return pathBuf.ToString();
        }
        
        /// <summary>
        /// Wraps a raw token as "&lt;urn:uuid:TOKEN&gt;", the coded-URL form used in WebDAV lock
        /// headers.
        /// </summary>
        public static String GetLockTokenHeader(String rawToken)
        {
            return "<urn:uuid:" + rawToken + ">";
        }

        /// <summary>
        /// The "D" format gives 32 lowercase hex digits in hyphenated groups with no braces, which
        /// is the form the urn:uuid text expects.
        /// </summary>
        public static String GetLockTokenHeader(Guid lockGuid)
        {
            return GetLockTokenHeader(lockGuid.ToString("D"));
        }
        
        /// <summary>
        /// The parentheses make a WebDAV If-header untagged list, "(&lt;urn:uuid:TOKEN&gt;)".
        /// </summary>
        public static String GetUntaggedIfToken(String rawToken)
        {
            return "(" + GetLockTokenHeader(rawToken) + ")";
        }
        
        public static String GetUntaggedIfToken(Guid lockGuid)
        {
            return GetUntaggedIfToken(lockGuid.ToString("D"));
        }

        public static String GetUntaggedIfToken(EntryLock entryLock)
        {
            return GetUntaggedIfToken(entryLock.LockGuid);
        }
        
        /// <summary>
        /// TRANSPARENT becomes the fixed 8-digit lowercase sentinel. Any other color is its ToBgr()
        /// value in at least six uppercase hex digits, for example 255 gives "0x0000FF".
        /// </summary>
        public static String BgrStringFromColor(LfColor color)
        {
            if (color == LfColor.TRANSPARENT)
            {
                return "0xffffffff";
            }
            else
            {
                return String.Format(CultureInfo.InvariantCulture, "0x{0:X06}", color.ToBgr());
            }
        }
        
        /// <summary>
        /// Below 178 a word character is any letter or digit plus '@', so 'a' and '@' pass while
        /// '-' fails. From 178 up, '@' cannot occur, and four listed code units are rejected even
        /// though Char.IsLetterOrDigit may accept them.
        /// </summary>
        public static Boolean IsWordElement(Char c)
        {
            return c < 178 ? Char.IsLetterOrDigit(c) || c == '@' : c != 178 && c != 179 && c != 185 && c !=  402 && Char.IsLetterOrDigit(c);
        }

        /// <summary>
        /// The test runs on one UTF-16 code unit against fixed inclusive ranges, so characters
        /// outside the Basic Multilingual Plane cannot match here.
        /// </summary>
        public static Boolean IsCJKCharacter(Char c)
        {
            return	c >= 11904 && 11904 <= c && c <= 12287 ||
                    12292 <= c && c <= 12295 ||
                    c == 12306 ||
                    12352 <= c && c <= 12735 ||
                    12784 <= c && c <= 42191 ||
                    44032 <= c && c <= 55215 ||
                    63744 <= c && c <= 64255 ||
                    65382 <= c && c <= 65437 ||
                    65441 <= c && c <= 65500;
        }

        /// <summary>
        /// This takes an Int32 so it can test full code points above 65535, such as 131072 at the
        /// start of the first range; combining a surrogate pair into that value is up to the
        /// caller.
        /// </summary>
        public static Boolean IsCJKExtensionChar(Hex c)
        {
            return	131072 <= c && c <= 173791 ||
                    173824 <= c && c <= 178207 ||
                    194560 <= c && c <= 195103;
        }

        /// <summary>
        /// A valid name is non-empty and at most 255 characters, with every dot-separated label 1
        /// to 63 ASCII letters, digits or interior hyphens. "a.b", "x" and "a--b" pass, while
        /// "host." fails on its empty last label and "-a" and "a-" fail on the hyphen; non-ASCII
        /// letters are rejected, so IDN names must already be in ASCII form.
        /// </summary>
        public static Boolean IsValidHostName(String hostName)
        {
            // Null or blank are not supported
            if (String.IsNullOrEmpty(hostName)) return false;

            // Check the overall length of the name
            if (hostName.Length > 255) return false;

            // Split up the name by "." and check each element
            foreach (String element in hostName.Split(new Char[1] { '.' }))
            {
                // Check the length of each element
                if (element.Length == 0 || element.Length > 63) return false;

                // First character is a Letter or Digit
                Char c = element[0];
                // The three range tests accept only ASCII A-Z, a-z and 0-9; Char.IsLetterOrDigit
                // is not used because it would admit non-ASCII letters.
                if ((c < 'A' || 'Z' < c) && (c < 'a' || 'z' < c) && (c < '0' || '9' < c))
                    return false;

                // If the length is only one, we can stop
                if (element.Length > 1)
                {
                    // Last character is a Letter or Digit
                    c = element[element.Length - 1];
                    if ((c < 'A' || 'Z' < c) && (c < 'a' || 'z' < c) && (c < '0' || '9' < c))
                        return false;

                    // Intermediate characters can also be '-'
                    for (Hex i = 1; i < element.Length - 1; i++)
                    {
                        c = element[i];
                        if ((c < 'A' || 'Z' < c) && (c < 'a' || 'z' < c) && (c < '0' || '9' < c) && (c != '-'))
                            return false;
                    }
                }
            }

            return true;
        }

        public static String ParseHostName(String hostString, out Int32 port)
        {
            if (hostString != null)
            {
                Uri uri;
                if (Uri.TryCreate(String.Format("http://{0}", hostString), UriKind.Absolute, out uri))
                {
                    port = uri.IsDefaultPort ? -1 : uri.Port;
                    return uri.DnsSafeHost;
                }
            }
            port = -1;
            return null;
        }

        /// <summary>
        /// Returns true as soon as one character is neither whitespace nor a control character, so
        /// "", " " and "\t\r\n" are all false; null throws instead of returning false.
        /// </summary>
        public static Boolean IsDisplayable(String value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            for (Hex i = 0; i < value.Length; i++)
                if (!Char.IsWhiteSpace(value[i]) && !Char.IsControl(value[i]))
                    return true;

            return false;
        }

        /// <summary>
        /// Takes the second space-separated token, so "HTTP/1.1 404 Not Found" gives 404. Null or a
        /// single-token line gives 200. A non-numeric second token gives 0, because TryParse sets
        /// its output to 0 when it fails.
        /// </summary>
        public static Int32 ParseHttpStatusCode(String statusLine)
        {
            const Int32 OK = 200;
            if (statusLine == null)
                return OK;

            String[] s = statusLine.Split(new Char[] { ' ' });
            if (s.Length < 2)
                return OK;

            Int32.TryParse(s[1], out int statusCode);
            return statusCode;
        }

        /// <summary>
        /// Trims the text and parses it as hex after a "0x" prefix, or as decimal otherwise;
        /// anything unparsable, null included, yields 0. Hex parsing into int accepts all eight
        /// digits as a two's-complement value, so "0x80040123" passes the mask test below and is
        /// cut to 0x123 (291).
        /// </summary>
        public static UInt32 DecodeErrorCode(String lfError)
        {
            int err = 0;
            if (lfError != null)
            {
                lfError = lfError.Trim();
                if (lfError.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(lfError.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out err);
                else
                    int.TryParse(lfError, out err);
                // The mask ignores the top four bits, so the sign bit does not affect the test;
                // codes that fail it are kept whole and, if negative, become large unsigned values
                // in the cast below.
                if ((err & 0x0FFF0000) == 0x00040000) // Custom error
                    err &= 0x0000FFFF;
            }
            return (UInt32)err;
        }

        /// <summary>
        /// Only status 200 with code 0 yields null; any other status yields an exception even when
        /// the code is 0, so 204 with 0 reaches the default branch. 401, 403, 404, 423 and 400 are
        /// decided by status alone, so 404 with EntryLocked is still ObjectNotFoundException. Other
        /// statuses, or 200 with a non-zero code, fall to the error-code switch, where 200 with
        /// EntryLocked gives LockedObjectException.
        /// </summary>
        public static ObnevioRepositoryException DecodeError(Int32 status, UInt32 errorCode)
        {
            // Casting an int to HttpStatusCode does not check that it is a defined member, so any
            // number reaches the switch below.
            HttpStatusCode httpStatus = (HttpStatusCode)status;
            if ((Int32)httpStatus == 200 && errorCode == 0)
            {
                return null;
            }

            switch (httpStatus)
            {
                case (HttpStatusCode)401:
                    // With code 0, 401, 403 and 400 use a resource message instead of an error
                    // number.
                    return errorCode == 0 ? new AccessDeniedException(Properties.Resources.ERR9013) : new AccessDeniedException((Int32)errorCode);
                case (HttpStatusCode)403:
                    return errorCode == 0 ? new AccessDeniedException(Properties.Resources.EIC_FORBIDDEN) : new AccessDeniedException((Int32)errorCode);
                case (HttpStatusCode)404:
                    return new ObjectNotFoundException((Int32)errorCode);
                case (HttpStatusCode)423:
                    return new LockedObjectException((Int32)errorCode);
                case (HttpStatusCode)400:
                    return errorCode == 0 ? new ObnevioRepositoryException(Properties.Resources.EIC_BAD_REQUEST) : new ObnevioRepositoryException((Int32)errorCode);
            }

            switch (errorCode)
            {
                case ErrorCodes.EntryNotFound:
                case ErrorCodes.VolumeNotFound:
                case ErrorCodes.TemplateNotFound:
                case ErrorCodes.FieldNotFound:
                case ErrorCodes.PageNotFound:
                    return new ObjectNotFoundException((Int32)errorCode);
                case ErrorCodes.AlreadyExists:
                    return new DuplicateObjectException((Int32)errorCode);
                case ErrorCodes.AccessDenied:
                case ErrorCodes.PasswordExpired:
                    return new AccessDeniedException((Int32)errorCode);
                case ErrorCodes.EntryLocked:
                    return new LockedObjectException((Int32)errorCode);
                // These two raw numbers are replaced with the library's own UnknownError and
                // OutOfRange codes instead of being passed through.
                case 2147500037:
                    return new ObnevioRepositoryException(ErrorCodes.UnknownError);
                case 2147942487:
                    return new ObnevioRepositoryException(ErrorCodes.OutOfRange);
                // The listed codes fall through to default and give the same plain exception as
                // any unlisted code; they are named only for the record.
                case ErrorCodes.BadFieldValue:
                case ErrorCodes.RepositoryNotFound:
                case ErrorCodes.InvalidName:
                case ErrorCodes.OutOfRange:
                default:
                    return new ObnevioRepositoryException((Int32)errorCode);
            }
        }

        /// <summary>
        /// The return type is Exception, but the value is always an ObnevioRepositoryException or
        /// null, so callers must test for null before throwing. The error strings are attached only
        /// when the header is present and non-empty.
        /// </summary>
        public static Exception DecodeError(HttpResponse response)
        {
            UInt32 errorCode = DecodeErrorCode(response.GetResponseHeader("X-LF-ErrorCode"));
            ObnevioRepositoryException exception = DecodeError((Int32)response.StatusCode, errorCode);
            if (exception != null)
            {
                String errorStrings = response.GetResponseHeader("X-LF-ErrorStrings");
                if (!String.IsNullOrEmpty(errorStrings))
                    exception.ErrorStrings = UnescapeDataString(errorStrings);
            }

            // Return null if the status and error code were OK
            return exception;
        }

        /// <summary>
        /// Unlike the two-argument form, this one never returns null, even for 200. It also uses
        /// parameterless exceptions, and it does not treat 401 or 400 specially, so both reach the
        /// default branch.
        /// </summary>
        public static Exception DecodeError(HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                case (HttpStatusCode)403:
                    return new AccessDeniedException();
                case (HttpStatusCode)404:
                    return new ObjectNotFoundException();
                case (HttpStatusCode)423:
                    return new LockedObjectException();
                default:
                    return new ObnevioRepositoryException();
            }
        }

        /// <summary>
        /// Names are matched by qualified name, so the body must use the prefixes "D:" and "LF:".
        /// Only the first D:response is located, but ReadToFollowing then finds every later
        /// D:propstat in document order, including those in later responses. Each propstat with a
        /// non-zero LF:lferrorcode adds one InnerExtraException. The response stream is read to the
        /// end here.
        /// </summary>
        public static MultiStatusException DecodeMultiStatusError(HttpResponse response)
        {
            Int32 errorCode = (Int32)DecodeErrorCode(response.GetResponseHeader("X-LF-ErrorCode"));

            // A header code of 0 is replaced with ErrorCodes.MultistatusResponse, so the outer
            // exception always carries a non-zero code.
            MultiStatusException multiEx = new MultiStatusException(errorCode == 0 ? ErrorCodes.MultistatusResponse : errorCode);

            using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
            {
                if (reader.ReadToFollowing("D:response"))
                {
                    while (reader.ReadToFollowing("D:propstat"))
                    {
                        // These are reset for each propstat, so a name or code from one propstat
                        // cannot be attached to the next.
                        String objName = null, errorString = null, localName = null, NamespaceURI = null;
                        UInt32 errorNumber = 0;
                        while (reader.Read())
                        {
                            if (reader.Name == "D:propstat" && reader.NodeType == XmlNodeType.EndElement)
                            {
                                if (errorNumber != 0)
                                {
                                    InnerExtraException ex = new InnerExtraException((Int32)errorNumber, objName, NamespaceURI);
                                    if (!String.IsNullOrEmpty(errorString))
                                        ex.ErrorStrings = errorString;
                                    multiEx.AddExtraError(ex);
                                }
                                break;
                            }
                            else if (reader.NodeType == XmlNodeType.Element)
                            {
                                if (reader.Name == "D:prop")
                                {
                                    // An empty <D:prop/> has no end tag, so without this check the
                                    // inner loop would read past it into the following elements.
                                    if (!reader.IsEmptyElement)
                                    {
                                        while (reader.Read())
                                        {
                                            if (reader.Name == "D:prop" && reader.NodeType == XmlNodeType.EndElement)
                                                break;

                                            if (reader.NodeType == XmlNodeType.Element)
                                            {
                                                objName = XmlUtil.FromWebDavName(reader.LocalName);
                                                NamespaceURI = reader.NamespaceURI;
                                                // Only the first property element inside D:prop
                                                // names the failed object; any later siblings are
                                                // ignored.
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (reader.Name == "LF:lferrorcode")
                                {
                                    // The attribute must be read before ReadString, because
                                    // ReadString moves the reader past the element.
                                    errorString = reader.GetAttribute("LF:errorstring");
                                    errorNumber = DecodeErrorCode(reader.ReadString());
                                }
                            }
                        }
                    }
                }
            }

            // A multistatus body in which no propstat carried a non-zero code gives null, whatever
            // the header said.
            return multiEx.ExtraErrorCount > 0 ? multiEx : null;
        }

        /// <summary>
        /// Returns normally when DecodeMultiStatusError finds nothing; either way the response body
        /// has been read.
        /// </summary>
        public static void CheckMultiStatusError(HttpResponse response)
        {
            Exception exception = DecodeMultiStatusError(response);
            if (exception != null)
                throw exception;
        }

        /// <summary>
        /// The line must split into three parts, so "HTTP/1.1 200 OK" gives 200 while "HTTP/1.1
        /// 200" throws MalformedDataException. The split stops at three parts, so the reason phrase
        /// may contain spaces. NumberStyles.None rejects signs and padding, so "-1" throws, unlike
        /// ParseHttpStatusCode, which falls back to a value.
        /// </summary>
        public static HttpStatusCode DecodeStatus(String statusString)
        {
            if (statusString == null)
                throw new ArgumentNullException("statusString");

            Int32 statusCode;
            String[] statusLine = statusString.Split(new Char[] { ' ' }, 3);
            if (statusLine.Length != 3 || !Int32.TryParse(statusLine[1], NumberStyles.None, CultureInfo.InvariantCulture, out statusCode))
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            return (HttpStatusCode)statusCode;
        }

        /// <summary>
        /// Connects to the root\Obnevio namespace on the named server with a 15-second timeout. If
        /// the first Connect throws for any reason, it sets the authentication level to None and
        /// tries once more. The outer handlers therefore see only errors from that second attempt
        /// or from setup; exceptions of any other type propagate unchanged.
        /// </summary>
        [SecurityCritical]
        public static System.Management.ManagementScope ConnectToWmiScope(String serverName)
        {
            try
            {
                // Setup connect options
                System.Management.ConnectionOptions options = new System.Management.ConnectionOptions();

                // Instantiate a management scope based on server name
                options.Timeout = new TimeSpan(0, 0, WMI_CONNECT_TIMEOUT);
                System.Management.ManagementScope connect = new System.Management.ManagementScope(@"\\" + serverName + @"\root\Obnevio", options);
                try
                {
                    connect.Connect();
                }
                catch(Exception)
                {
                    // Go WMI Anonymous if this fails
                    options.Authentication = System.Management.AuthenticationLevel.None;
                    connect.Connect();
                }
                return connect;
            }
            catch (System.Management.ManagementException exc)
            {
                // Only the low 16 bits of the WMI code are kept, so a code of 0x8004ABCD becomes
                // 0xABCD.
                throw new ObnevioRepositoryException((Int32)exc.ErrorCode & 0xFFFF, exc);
            }
            catch (UnauthorizedAccessException)
            {
                throw new ObnevioRepositoryException(ErrorCodes.AccessDenied);
            }
        }

        /// <summary>
        /// Maps the nine positions onto a 3x3 grid, with x going 0 to 2 from left to right and y
        /// going 0 to 2 from top to bottom, so MiddleRight gives (2, 1); any other enum value
        /// throws ArgumentException.
        /// </summary>
        public static void ConvertFromWMPosition(WatermarkPosition wmPosition, out Int32 xPos, out Int32 yPos)
        {
            switch (wmPosition)
            {
                case WatermarkPosition.TopLeft:
                    {
                        xPos = 0;
                        yPos = 0;
                        break;
                    }
                case WatermarkPosition.TopCenter:
                    {
                        xPos = 1;
                        yPos = 0;
                        break;
                    }
                case WatermarkPosition.TopRight:
                    {
                        xPos = 2;
                        yPos = 0;
                        break;
                    }
                case WatermarkPosition.MiddleLeft:
                    {
                        xPos = 0;
                        yPos = 1;
                        break;
                    }
                case WatermarkPosition.DeadCenter:
                    {
                        xPos = 1;
                        yPos = 1;
                        break;
                    }
                case WatermarkPosition.MiddleRight:
                    {
                        xPos = 2;
                        yPos = 1;
                        break;
                    }
                case WatermarkPosition.BottomLeft:
                    {
                        xPos = 0;
                        yPos = 2;
                        break;
                    }
                case WatermarkPosition.BottomCenter:
                    {
                        xPos = 1;
                        yPos = 2;
                        break;
                    }
                case WatermarkPosition.BottomRight:
                    {
                        xPos = 2;
                        yPos = 2;
                        break;
                    }
                default:
                    {
                        throw new ArgumentException("Invalid WatermarkPosition", "wmPosition");
                    }

            }

        }

        /// <summary>
        /// This is the inverse of ConvertFromWMPosition, but it also accepts -1 on either axis and
        /// treats it as 0, so (-1, -1) gives TopLeft and (2, -1) gives TopRight. Values outside -1
        /// to 2 throw ArgumentOutOfRangeException.
        /// </summary>
        public static WatermarkPosition ConvertToWMPosition(int xPos, int yPos)
        {
            if (xPos < -1 || xPos > 2) {
                throw new ArgumentOutOfRangeException("xPos", "The watermark X position is out of range.");
            }
            if (yPos < -1 || yPos > 2) {
                throw new ArgumentOutOfRangeException("yPos", "The watermark Y position is out of range.");
            }

            switch (yPos)
            {
                case -1:
                case 0:
                    {
                        switch (xPos)
                        {
                            case -1:
                            case 0:
                                return WatermarkPosition.TopLeft;
                            case 1:
                                return WatermarkPosition.TopCenter;
                            case 2:
                                return WatermarkPosition.TopRight;
                        }
                        break;
                    }                    
                case 1:
                    {
                        switch (xPos)
                        {
                            case -1:
                            case 0:
                                return WatermarkPosition.MiddleLeft;
                            case 1:
                                return WatermarkPosition.DeadCenter;
                            case 2:
                                return WatermarkPosition.MiddleRight;
                        }
                        break;
                    }
                case 2:
                    {
                        switch (xPos)
                        {                            
                            case -1:
                            case 0:
                                return WatermarkPosition.BottomLeft;
                            case 1:
                                return WatermarkPosition.BottomCenter;
                            case 2:
                                return WatermarkPosition.BottomRight;
                        }
                        break;
                    }
            }
            // The range checks above let through only pairs that the nested switches handle, so no
            // accepted input reaches this throw.
            throw new ArgumentException("Unreachable code");
        }

        /// <summary>
        /// Matches the server's state words by ordinal comparison that ignores case, so "Retention"
        /// gives InRetention and "eligdisp" gives Eligible; null, empty and unrecognized strings
        /// give Open, the same as "open".
        /// </summary>
        public static DispositionState ConvertToDispositionState(String strRmState)
        {
            DispositionState state = DispositionState.Open;

            if (string.Equals(strRmState, "open", StringComparison.OrdinalIgnoreCase))
            {
                state = DispositionState.Open;
            }
            else if (string.Equals(strRmState, "closed", StringComparison.OrdinalIgnoreCase))
            {
                state = DispositionState.Closed;
            }
            else if (string.Equals(strRmState, "retention", StringComparison.OrdinalIgnoreCase))
            {
                state = DispositionState.InRetention;
            }
            else if (string.Equals(strRmState, "transferred", StringComparison.OrdinalIgnoreCase))
            {
                state = DispositionState.Transferred;
            }
            else if (string.Equals(strRmState, "eligdisp", StringComparison.OrdinalIgnoreCase))
            {
                state = DispositionState.Eligible;
            }
            else if (string.Equals(strRmState, "partialdisp", StringComparison.OrdinalIgnoreCase))
            {
                state = DispositionState.Partial;
            }
            else if (string.Equals(strRmState, "finaldisp", StringComparison.OrdinalIgnoreCase))
            {
                state = DispositionState.Final;
            }

            return state;
        }
    }
}
