using System.Collections;

namespace Obnevio.RepositoryAccess
{
    public class MireVio509CertificateCollection : CollectionBase
    {
        /// <summary>
        /// The cast throws if the inner list holds something other than an MireVio509Certificate.
        /// </summary>
        public MireVio509Certificate this[int index] => (MireVio509Certificate)base.InnerList[index];

        public void Add(MireVio509Certificate certificate)
        {
            base.InnerList.Add(certificate);
        }
    }
}
