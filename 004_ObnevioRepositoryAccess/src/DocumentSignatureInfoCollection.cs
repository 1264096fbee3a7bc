/*
 * Fills the list from an XML response by finding each documentsignature element in the repository
 * namespace and letting a new entry parse it.
 */
using System.Xml;



namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contains a collection of <see cref="DocumentSignatureInfo"/>
    /// </summary>
    public class DocumentSignatureInfoCollection : System.Collections.Generic.List<DocumentSignatureInfo>
    {
        internal void FromXml(XmlReader reader, Session session)
        {
            // ReadToFollowing searches forward in document order at any depth, so the loop ends
            // once no further matching element remains.
            while (reader.ReadToFollowing("documentsignature", "http://obnevio.com/namespaces/cr/"))
            {
                DocumentSignatureInfo annotation = new DocumentSignatureInfo(session);
                annotation.FromXml(reader);
                Add(annotation);
            }
        }
    }
}
