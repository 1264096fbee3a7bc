/*
 * Holds one request of a given type, with optional seek position, data amount, progress and
 * template or field match lists; only code in this assembly can create it or set its values.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public sealed class BriefcaseRequest
    {
        public BriefcaseRequestType RequestType { get; internal set; }
        public int DataRequested { get; internal set; }
        public SeekOrigin SeekOrigin { get; internal set; }
        public long SeekOffset { get; internal set; }
        public int Progress { get; internal set; }
        public IList<BriefcaseTemplateInfo> MatchTemplates { get; internal set; }
        public IList<BriefcaseFieldInfo> MatchFields { get; internal set; }

        /// <summary>
        /// Only the type is set here: the numbers start at zero, SeekOrigin at Begin, and both
        /// lists at null until internal code assigns them.
        /// </summary>
        internal BriefcaseRequest(BriefcaseRequestType type)
        {
            RequestType = type;
        }
    }
}
