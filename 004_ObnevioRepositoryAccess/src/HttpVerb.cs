/*
 * Keeps the method names used on requests as constants, so each name is spelled in one place.
 */
namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Names of the request methods, for HttpRequest.Method.
    /// </summary>
    internal static class HttpVerb
    {
        public const string DELETE = "DELETE";
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        /// <summary>
        /// These three are not among the methods that HTTP itself defines.
        /// </summary>
        public const string XLFADDSIGNATURE = "XLFADDSIGNATURE";
        public const string XLFGETMANIFEST = "XLFGETMANIFEST";
        public const string XMARKINDEXED = "XMARKINDEXED";
    }
}
