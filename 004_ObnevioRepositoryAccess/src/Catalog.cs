using System;
using System.Xml;
using System.Net;

using Obnevio.RepositoryAccess.Properties;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess;

/// <summary>
/// Represents a remote Full-Text Search-enabled catalog on a host server.
/// </summary>
public sealed class Catalog : ObnevioObject
{
    /// <summary>
    /// Represents the set of properties in the Catalog object.
    /// </summary>
    [Flags]
    enum CatalogProperties
    {
        None = 0,
        Name = 1 << 0,
        Path = 1 << 1,
        Port = 1 << 2,
        Server = 1 << 3,
        /// <summary>
        /// Basic groups the four properties that SaveToServer sends and then clears; Language
        /// travels over its own request and is tracked apart.
        /// </summary>
        Basic = Name | Path | Port | Server,
        Language = 1 << 4,
        All = Basic | Language
    }

    #region Members
    string name;
    string path;
    int port;
    string serverName;
    bool attached;
    string language;


    /// <summary>
    /// Holds the set of locally changed properties. Refresh and FromXml use it to decide which
    /// server values may overwrite local ones.
    /// </summary>
    [NonSerialized]
    CatalogProperties setProps;

    /// <summary>
    /// Indicates whether any changes have been made to this object that have not been saved.
    /// </summary>
    public override bool IsModified => setProps != CatalogProperties.None;

    /// <summary>
    /// Indicates whether the object has been attached to a remote catalog.
    /// </summary>
    public override bool IsNew => !attached;

    private string id;

    #endregion

    #region Properties

    /// <summary>
    /// The unique catalog identifier. May be GUID_EMPTY if catalog is not initialized
    /// </summary>
    public string Id
    {
        get => id;
        private set => id = value;
    }

    /// <summary>
    /// Indicates whether the object is currently attached to an existing remote catalog.
    /// </summary>
    public bool IsAttached => attached;

    /// <summary>
    /// The current catalog name
    /// </summary>
    public string Name
    {
        get => name;

        set
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, nameof(value));

            if (value == name)
                return;

            name = value;

            NoteModification(CatalogProperties.Name);
        }
    }

    /// <summary>
    /// The current catalog path
    /// </summary>
    public string Path
    {
        get => path;

        set
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException(nameof(value));

            if (value == path)
                return;

            path = value;

            NoteModification(CatalogProperties.Path);
        }
    }
    /// <summary>
    /// The current catalog port
    /// </summary>
    public int Port
    {
        get => port;


        set
        {
            if (value < 0 || value > 65535)
                throw new ArgumentOutOfRangeException(nameof(value));

            if (value == port)
                return;

            port = value;

            NoteModification(CatalogProperties.Port);
        }
    }

    /// <summary>
    /// Gets or sets the current server
    /// </summary>
    public string Server
    {
        get => serverName; 

        set
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, nameof(value));

            if (value == serverName)
                return;

            serverName = value;

            NoteModification(CatalogProperties.Server);
        }
    }

    /// <summary>
    /// Gets or sets the current DefaultLanguage. Requires Repository 8.3 or later.
    /// </summary>
    public string DefaultLanguage
    {
        get => language;

        set
        {
            if (value == language)
                return;

            language = value;
            NoteModification(CatalogProperties.Language);
        }
    }

    #endregion

    #region Public methods
    /// <summary>
    /// Registers an instance of Catalog as a handle to catalog settings. This constructor
    /// will connect to the server and load any existing catalog settings.
    /// </summary>
    /// <param name="session">Session to the Obnevio Server being targeted.</param>
    public Catalog(Session session) : base(session)
    {
        Refresh(false);
    }

    /// <summary>
    /// Registers an instance of Catalog. It is not connected to any server and will hold
    /// all state locally until it is attached.
    /// </summary>
    public Catalog()
    {
    }

    /// <summary>
    /// Deregisters a remote catalog from the server. This method does not delete the database catalog
    /// on the server, and may be attached later.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">The catalog object is marked for deletion.</exception>
    /// <exception cref="System.ObjectDisposedException">The session is invalid.</exception>
    public void Detach()
    {
        if (!IsConnected)
            throw new NoConnectionException();
        if (WillDelete)
            throw new InvalidOperationException("The catalog has been marked as deleted.");
        if (!IsAttached)             // ok if we're already detached
            return;

        using (var req = Session.CreateRequest(new HttpUrl("/+LF/catalog/detach")))
        {
            req.Method = "POST";

            using (var resp = Session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(resp);

                using (var reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    FromXml(reader, CatalogProperties.None);
                }
            }
        }

        Save();
    }

    /// <summary>
    /// Attaches this object to a remote catalog, and downloads its basic properties.
    /// </summary>
    /// <param name="path">The path to a FTS catalog DLL on the remote server</param>
    /// <exception cref="System.ObjectDisposedException">The session is invalid.</exception>
    public void Attach(string path)
    {
        if (!IsConnected)
            throw new NoConnectionException();
        if (path == null)
            throw new ArgumentNullException(nameof(path));

        // Pending Name, Path, Port or Server changes are posted first, so the attach call works
        // against the values the caller set rather than stale server values.
        if (IsPropertyModified(CatalogProperties.Basic))
            SaveToServer(false);     // ensure current values are sent

        using (var req = Session.CreateRequest(new HttpUrl("/+LF/catalog/attach")))
        {
            req.Method = "POST";
            req.ContentType = "application/xml; charset=\"utf-8\"";

            var writer = XmlWriter.Create(req.GetRequestStream());

            writer.WriteStartElement("LF", "catalog", "http://obnevio.com/namespaces/cr/");
            writer.WriteElementString("LF", "catalog-path", "http://obnevio.com/namespaces/cr/", path);
            writer.WriteEndElement();

            writer.Close();

            using (var resp = Session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(resp);

                using (var reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    // Only Path is taken from the response here. Other basic properties stay as
                    // they are, while Id and catalog-exists are always read.
                    FromXml(reader, CatalogProperties.Path);
                }
            }
        }

        // Language is sent after attaching because the language request targets the catalog that
        // is now attached.
        SetLanguageCode();
        ClearPending();
    }

    /// <summary>
    /// Deletes the remote catalog represented by this object. Once this object is marked for deletion,
    /// it may not be updated anymore.
    /// </summary>
    public void Delete()
    {
        // Nothing is sent to the server here. The catalog is removed by the next Save call, and
        // Refresh(false) clears the mark.
        WillDelete = true;
        // the actual deletion does not happen until the user calls Save() for consistency.
    }

    /// <summary>
    /// Creates a new remote FTS catalog, using all modified properties of the object. The local properties
    /// do not change to more closely reflect the server.
    /// </summary>
    /// <exception cref="System.ObjectDisposedException">The session is invalid.</exception>
    public void Create()
    {
        if (!IsConnected)
            throw new NoConnectionException();

        // PUT creates the catalog. Save uses POST through the same helper to update an existing
        // one.
        SaveToServer(true);
        SetLanguageCode();
        ClearPending();
    }

    /// <summary>
    /// Updates the remote catalog as needed. If the catalog is attached, this method updates
    /// the path to that catalog. If it is not attached, the remote catalog will be created. If the
    /// method has been marked for deletion, the method will make appropriate changes on the server.
    /// </summary>
    /// <exception cref="System.ObjectDisposedException">The session is invalid.</exception>
    public override void Save()
    {
        if (!IsConnected)
            throw new NoConnectionException();

        // Language goes first and on its own request. This throws before anything else is sent
        // when the server is older than 8.3.
        SetLanguageCode();

        if (IsPropertyModified(CatalogProperties.Basic))
            SaveToServer(false);

        // Property updates are sent before the delete, so a catalog that was both edited and
        // marked for deletion gets both requests in that order.
        if (WillDelete)
            DeleteFromServer();

        // Clears every flag, including ones the helpers already cleared, so IsModified reads false
        // after a successful Save.
        setProps = CatalogProperties.None;

        ClearPending();
    }

    /// <summary>
    /// Obtains the latest catalog settings from the server.
    /// </summary>
    /// <param name="keepChanges">If true, any changes made to the local object will be preserved.
    /// If false, the local object will be reset to the state of the remote catalog.</param>
    /// <exception cref="System.ObjectDisposedException">The session is invalid.</exception>
    public override void Refresh(bool keepChanges)
    {
        if (!IsConnected)
            throw new NoConnectionException();

        // The server state is read into a scratch object so that properties changed locally can be
        // kept field by field.
        var serverCopy = new Catalog();

        GetFromServer(serverCopy);

        // With keepChanges false the flags are cleared first, so the copy below overwrites every
        // field with the server value.
        if (!keepChanges)
        {
            WillDelete = false;
            setProps = CatalogProperties.None;
        }

        Id = serverCopy.Id;
        if (!IsPropertyModified(CatalogProperties.Name))
            name = serverCopy.name;
        if (!IsPropertyModified(CatalogProperties.Path))
            path = serverCopy.path;
        if (!IsPropertyModified(CatalogProperties.Port))
            port = serverCopy.port;
        if (!IsPropertyModified(CatalogProperties.Server))
            serverName = serverCopy.serverName;
        if (!IsPropertyModified(CatalogProperties.Language))
            language = serverCopy.language;

        // Attachment state always comes from the server, even when local edits are kept.
        attached = serverCopy.attached;

        // Leaves the pending state in place while unsaved edits or a pending deletion remain.
        if (!WillDelete && setProps == CatalogProperties.None)
            ClearPending();
    }

    /// <summary>
    /// Returns the status of a remote catalog
    /// </summary>
    /// <returns>The <see cref="Obnevio.RepositoryAccess.CatalogConnectionInfo"/> object</returns>
    /// <exception cref="System.ObjectDisposedException">The session is invalid.</exception>
    /// <exception cref="Obnevio.RepositoryAccess.UnsupportedFeatureException">Method requires Repository 8.3 or later.</exception>
    public CatalogConnectionInfo GetConnectionInfo()
    {
        if (!IsConnected)
            throw new NoConnectionException();

        // The connection status endpoint exists only from 8.3. The version is checked before any
        // request is sent.
        if (Session.LFVersion < LFVersion.LF_83)
            throw new UnsupportedFeatureException(LFVersion.LF_83);

        using (var req = Session.CreateRequest(new HttpUrl("/+LF/catalogconnstatus")))
        {
            using (var resp = Session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(resp);

                // The reader is handed to CatalogConnectionInfo undisposed and read while the
                // response is still open.
                var reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                return new CatalogConnectionInfo(reader);
            }
        }
    }

    #endregion

    #region Private part

    /// <summary>
    /// Does nothing unless Language was changed. A null language is sent as an empty element, and
    /// on success the Language flag is cleared.
    /// </summary>
    void SetLanguageCode()
    {
        if (!IsPropertyModified(CatalogProperties.Language))
            return;

        if (Session.LFVersion < LFVersion.LF_83)
            throw new UnsupportedFeatureException(LFVersion.LF_83, "catalog-lang-code");

        var url = GetUri();
        url.AddPathComponent("lang");

        using (var req = Session.CreateRequest(url))
        {
            req.Method = "PUT";
            req.ContentType = "application/xml; charset=\"utf-8\"";

            var writer = XmlWriter.Create(req.GetRequestStream());

            writer.WriteStartElement("LF", "catalog", "http://obnevio.com/namespaces/cr/");
            // A null value would make WriteElementString omit content, so an empty string is
            // written to state the value explicitly.
            writer.WriteElementString("LF", "catalog-lang-code", "http://obnevio.com/namespaces/cr/", language ?? "");
            writer.WriteEndElement();

            writer.Close();

            using (var resp = Session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(resp);

                using (var reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    FromXml(reader, CatalogProperties.Language);
                }
            }
        }
        setProps &= ~CatalogProperties.Language;
    }

    void GetFromServer(Catalog cat)
    {
        using (var req = Session.CreateRequest(GetUri()))
        {
            using (var resp = Session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(resp);

                using (var reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    cat.FromXml(reader, CatalogProperties.All);
                }
            }
        }
    }

    void SaveToServer(bool iscreate)
    {
        using (var req = Session.CreateRequest(GetUri()))
        {
            req.Method = iscreate ? "PUT" : "POST";
            req.ContentType = "application/xml; charset=\"utf-8\"";

            var writer = XmlWriter.Create(req.GetRequestStream());

            ToXml(writer, Session.LFVersion);

            writer.Close();

            using (var resp = Session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(resp);

                using (var reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    FromXml(reader, CatalogProperties.Basic);
                }
            }
        }

        // Only the basic flags are cleared. A Language change remains pending for SetLanguageCode.
        setProps &= ~CatalogProperties.Basic;           // clears Name, Path, Port and Server
    }

    void DeleteFromServer()
    {
        if (!IsConnected)
            throw new NoConnectionException();

        using (var req = Session.CreateRequest(GetUri()))
        {
            req.Method = "DELETE";

            using (var resp = Session.SendRequest(req))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(resp);

                using (var reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    FromXml(reader, CatalogProperties.All);
                }
            }
        }
    }

    void FromXml(XmlReader reader, CatalogProperties props)
    {
        // Every response must contain a catalog element in the namespace. Without one the reply is
        // rejected as malformed.
        if (!reader.ReadToFollowing("catalog", "http://obnevio.com/namespaces/cr/"))
            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

        // Walks every node to the end of the stream. Unknown elements are skipped by the Read call
        // at the bottom of the loop.
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
            {
                // catalog-id and catalog-exists are taken from every response, whatever mask was
                // passed.
                if (reader.LocalName == "catalog-id")
                    Id = reader.ReadString();
                else if (reader.LocalName == "catalog-path" && IncludeProperty(props, CatalogProperties.Path))
                    path = reader.ReadString();
                else if (reader.LocalName == "catalog-name" && IncludeProperty(props, CatalogProperties.Name))
                    name = reader.ReadString();
                else if (reader.LocalName == "catalog-port" && IncludeProperty(props, CatalogProperties.Port))
                    port = XmlConvert.ToInt32(reader.ReadString());
                else if (reader.LocalName == "catalog-server" && IncludeProperty(props, CatalogProperties.Server))
                    serverName = reader.ReadString();
                else if (reader.LocalName == "catalog-exists")
                    attached = (reader.ReadString() == "1");
                else if (reader.LocalName == "catalog-lang-code" && IncludeProperty(props, CatalogProperties.Language))
                    language = reader.ReadString();
            }

            // ReadString leaves the reader on the end tag, and this Read moves it past that tag.
            reader.Read();
        }
    }

    void ToXml(XmlWriter writer, LFVersion lfVer)
    {
        writer.WriteStartElement("LF", "catalog", "http://obnevio.com/namespaces/cr/");

        writer.WriteElementString("LF", "catalog-name", "http://obnevio.com/namespaces/cr/", Name);
        writer.WriteElementString("LF", "catalog-path", "http://obnevio.com/namespaces/cr/", Path);
        writer.WriteElementString("LF", "catalog-port", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(Port));
        writer.WriteElementString("LF", "catalog-server", "http://obnevio.com/namespaces/cr/", Server);

        // catalog-lang-code is sent only when a language is set, so an unset language still works
        // against servers older than 8.3.
        if (!String.IsNullOrEmpty(language))
        {
            if (lfVer < LFVersion.LF_83)
                throw new UnsupportedFeatureException(LFVersion.LF_83, "catalog-lang-code");

            writer.WriteElementString("LF", "catalog-lang-code", "http://obnevio.com/namespaces/cr/", language);
        }

        writer.WriteEndElement();
    }

    HttpUrl GetUri()
    {
        return new HttpUrl("/+LF/catalog");
    }

    void NoteModification(CatalogProperties property)
    {
        setProps |= property;
        SetPending();
    }

    bool IsPropertyModified(CatalogProperties property)
    {
        // True if any flag in the mask is set. Used with Basic, this means any of the four
        // properties.
        return (setProps & property) != 0;
    }

    /// <summary>
    /// True only when every flag in prop2 is set in prop1. For example, Basic includes Path, but
    /// Path does not include Basic.
    /// </summary>
    static bool IncludeProperty(CatalogProperties prop1, CatalogProperties prop2)
    {
        return (prop1 & prop2) == prop2;
    }
    #endregion
}
