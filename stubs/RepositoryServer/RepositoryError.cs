// Stand-in for the repository server's error replies: an HTTP status with the server's error
// number in X-LF-ErrorCode, which 004's ProtocolUtil.DecodeError turns into its exceptions.
using System;
using System.Globalization;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// The error numbers this stand-in answers with (the same numbers as 004's ErrorCodes).
    /// </summary>
    internal static class ErrorCode
    {
        public const int InvalidOperation = 9000;
        public const int EntryNotFound = 9001;
        public const int AlreadyExists = 9002;
        public const int NoRendition = 9003;
        public const int VolumeNotFound = 9006;
        public const int BadCredentials = 9010;
        public const int TrusteeNotFound = 9012;
        public const int AccessDenied = 9013;
        public const int EntryLocked = 9014;
        public const int TemplateNotFound = 9015;
        public const int FieldNotFound = 9016;
        public const int BadFieldValue = 9017;
        public const int RepositoryNotFound = 9018;
        public const int InvalidName = 9019;
        public const int OutOfRange = 9020;
        public const int PageNotFound = 9021;
        public const int ModifiedSince = 9047;
        public const int BadColumn = 9050;
        public const int UnrecognizedOperation = 9051;
        public const int BadXml = 9057;
        public const int AnnotationNotFound = 9060;
        public const int SessionGone = 9067;
        public const int TagNotFound = 9077;
        public const int BadSyntax = 9084;
        public const int AmbiguousColumns = 9089;
        public const int LinkTypeNotFound = 9094;
        public const int EntryLinkNotFound = 9095;
        public const int StampNotFound = 9096;
        public const int NotVersioned = 9098;
        public const int AlreadyCheckedOut = 9099;
        public const int NotCheckedOut = 9100;
        public const int VersionNotFound = 9102;
        public const int LabelNotFound = 9103;
        public const int BadBriefcase = 9112;
        public const int InvalidPassword = 9231;
        public const int VersionGroupNotFound = 9137;
        public const int VersionGroupBadVersion = 9139;
        public const int NoSuchLock = 9240;
    }

    /// <summary>
    /// Thrown by the request handlers; the dispatcher turns it into the error reply.
    /// </summary>
    internal sealed class RepositoryError : Exception
    {
        public int Status { get; private set; }
        public int Code { get; private set; }

        public RepositoryError(int status, int code, string message)
            : base(message)
        {
            Status = status;
            Code = code;
        }

        public static RepositoryError NotFound(string what)
        {
            return new RepositoryError(404, ErrorCode.EntryNotFound, what + " not found");
        }

        public static RepositoryError NameConflict(string name)
        {
            return new RepositoryError(409, ErrorCode.AlreadyExists, "\"" + name + "\" already exists");
        }

        public static RepositoryError BadRequest(int code, string message)
        {
            return new RepositoryError(400, code, message);
        }

        public Response ToResponse()
        {
            Response response = new Response(Status).With("X-LF-ErrorCode", Code.ToString(CultureInfo.InvariantCulture));
            if (Status == 401)
            {
                response.With("WWW-Authenticate", "Basic realm=\"repository\"");
            }
            return response;
        }
    }
}
