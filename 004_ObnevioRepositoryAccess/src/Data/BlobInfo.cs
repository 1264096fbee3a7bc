using System;
using System.Management;
using System.Security.Cryptography;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Data
{
  /// <summary>
  /// Provides information about a blob on the repository server including file extension and mime type.
  /// </summary>
  public struct BlobInfo
  {
    /// <summary>
    /// The file extension, null if there is no extension.
    /// </summary>
    public string Extension { get; set; }

    /// <summary>
    /// The resource mime type, null if the type is unknown.
    /// </summary>
    public string MimeType { get; set; }

    /// <summary>
    /// A type that identifies the blob, possibly "gif", "jpg", "html", "doc", 
    /// "voc", "tiff", "pdf", "mp3", "wav", and "xls".
    /// </summary>
    public string Type { get; set; }
  }
}
