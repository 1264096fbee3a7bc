/*
 * Represents one logged-in repository connection of a running client and sends commands scoped to
 * it. The constructor copies the server, repository, user and connection identifiers out of a
 * property dictionary. Every command then passes the connection GUID as "ConnectionGUID" through
 * Util.ExecuteCommand on the owning client instance's m_client. Getting the serialized connection,
 * opening documents, searching and logging out all take that one path, so each of them throws once
 * the owner's m_client is null.
 */
namespace Obnevio.ClientAutomation
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices.ComTypes;

  public class RepositoryConnection
  {
    private ClientInstance m_clientinstance;
    private Guid m_connectionguid;
    private string m_servername;
    private string m_repositoryname;
    private Guid m_repositoryguid;
    private string m_username;
    private string m_sid;

    /// <summary>
    /// The dictionary must hold ConnectionGUID, ServerName, DatabaseName, DatabaseGUID, UserName
    /// and SID. A missing key throws KeyNotFoundException from the indexer, and a malformed GUID
    /// string throws FormatException from the Guid constructor.
    /// </summary>
    internal RepositoryConnection(
        ClientInstance clientinstance,
        Dictionary<string, string> props)
    {
      this.m_clientinstance = clientinstance;
      this.m_connectionguid = new Guid(props["ConnectionGUID"]);
      this.m_servername = props["ServerName"];
      this.m_repositoryname = props["DatabaseName"];
      this.m_repositoryguid = new Guid(props["DatabaseGUID"]);
      this.m_username = props["UserName"];
      this.m_sid = props["SID"];
    }

    public string ServerName
    {
      get
      {
        return this.m_servername;
      }

      internal set
      {
        this.m_servername = value;
      }
    }

    public string RepositoryName
    {
      get
      {
        return this.m_repositoryname;
      }

      internal set
      {
        this.m_repositoryname = value;
      }
    }

    public Guid RepositoryGuid
    {
      get
      {
        return this.m_repositoryguid;
      }

      internal set
      {
        this.m_repositoryguid = value;
      }
    }

    public Guid ConnectionGuid
    {
      get
      {
        return this.m_connectionguid;
      }

      internal set
      {
        this.m_connectionguid = value;
      }
    }

    public string UserName
    {
      get
      {
        return this.m_username;
      }

      internal set
      {
        this.m_username = value;
      }
    }

    public string UserSid
    {
      get
      {
        return this.m_sid;
      }

      internal set
      {
        this.m_sid = value;
      }
    }

    /// <summary>
    /// Asks the client for the serialized form of this connection and returns it as text. When the
    /// reply does not hold exactly one property set, the result is an empty string rather than
    /// null.
    /// </summary>
    public string GetConnectionString()
    {
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      hashtable["ConnectionGUID"] = this.m_connectionguid.ToString();
      var props = Util.ExecuteCommand(this.m_clientinstance.m_client, "GetSerializedConnection", hashtable);
      string connectionString = "";

      if (props.Count == 1)
      {
        connectionString = props[0]["SerializedConnection"];
      }

      return connectionString;
    }

    /// <summary>
    /// Fetches the same serialized connection as GetConnectionString, but returns it as a COM
    /// IStream. The text is Base64-decoded into bytes and written into a stream created over a new
    /// HGlobal block. Returns null when the reply is not one property set or the stream cannot be
    /// created.
    /// </summary>
    public object GetSerializedConnection()
    {
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      hashtable["ConnectionGUID"] = this.m_connectionguid.ToString();
      var props = Util.ExecuteCommand(this.m_clientinstance.m_client, "GetSerializedConnection", hashtable);
      if (props.Count == 1)
      {
        string connectionString = props[0]["SerializedConnection"];

        IStream stream;
        if (0 == NativeMethods.CreateStreamOnHGlobal(
            System.Runtime.InteropServices.Marshal.AllocHGlobal(8),
            true,
            out stream))
        {
          byte[] data = Convert.FromBase64String(connectionString);
          stream.Write(data, data.Length, IntPtr.Zero);
          // Seeks to offset 0 from the beginning so the caller reads from the first byte;
          // otherwise the position would sit past the written data.
          stream.Seek(0, 0, IntPtr.Zero);
          return stream;
        }
      }

      return null;
    }

    /// <summary>
    /// A positive entryid selects the document by ID and the path is ignored. Zero or a negative ID
    /// falls back to the path, which must then be non-null. A failure reported by the client
    /// surfaces as an exception from ExecuteCommand, so the result is true whenever the method
    /// returns.
    /// </summary>
    private bool OpenDocument(int entryid, String path, OpenOptions options)
    {
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      hashtable["ConnectionGUID"] = this.m_connectionguid.ToString();
      if (entryid > 0)
      {
        hashtable["ID"] = entryid.ToString();
      }
      else
      {
        hashtable["Path"] = path.ToString();
      }

      Util.AddOpenDocumentProperties(options, hashtable);

      Util.ExecuteCommand(this.m_clientinstance.m_client, "OpenDocument", hashtable);

      return true;
    }

    public bool OpenDocumentById(int entryid, OpenOptions options)
    {
      return this.OpenDocument(entryid, "", options);
    }

    public bool OpenDocumentByPath(string path, OpenOptions options)
    {
      // Passing 0 as the ID forces OpenDocument to use the path.
      return this.OpenDocument(0, path, options);
    }

    /// <summary>
    /// Runs the search within this connection and passes no window handle, so no HWND property is
    /// sent. The returned list holds entry IDs only when options.EagerlyRetrieveResults is set.
    /// </summary>
    public IEnumerable<int> LaunchSearch(SearchOptions options)
    {
      if (options == null)
      {
        throw new ArgumentNullException("options");
      }

      return Obnevio.ClientAutomation.Util.LaunchSearch(options, this.m_clientinstance.m_client, this.m_connectionguid.ToString(), IntPtr.Zero);
    }

    /// <summary>
    /// Sends Logout for this connection's GUID; the identifiers cached in this object are left
    /// unchanged.
    /// </summary>
    public void LogOut()
    {
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      hashtable["ConnectionGUID"] = this.m_connectionguid.ToString();

      Util.ExecuteCommand(this.m_clientinstance.m_client, "Logout", hashtable);
    }
  }
}
