/*
 * Defines the option and result types for the client's main window, plus MainWindow itself.
 * MainWindow turns each call into a named command with a string-to-string parameter dictionary
 * sent through Util.ExecuteCommand, and every command carries m_hwnd as "HWND". Lists of ids are
 * joined with commas on the way out and split and parsed with Int32.Parse on the way back. Replies
 * arrive as a list of dictionaries: GetSelectedEntries reads only a single-row reply, LogIn scans
 * for the first "Success" key, and GetSelectedContextHits builds one ContextHitInfo per row. The
 * folder getters instead read m_props after Update().
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Obnevio.ClientAutomation
{

  /// <summary>
  /// Holds one row returned by GetSelectedContextHits. The constructor leaves the numeric ids at 0
  /// (not applicable) and sets strings to empty rather than null.
  /// </summary>
  [Serializable]
  public class ContextHitInfo
  {
    public ContextHitInfo()
    {
      HitType = ContextHitType.Unknown;
      Context = "";
      HitText = "";
    }

    public int EntryId { get; set; } // 0 = N/A
    public int PageNumber { get; set; } // 0 = N/A
    public ContextHitType HitType { get; set; }
    public int AnnotationId { get; set; } // 0 = N/A
    public String Context { get; set; } 
    public String HitText { get; set; } // String literal or "*," for proximity 
  };
  /// <summary>
  /// Describes one column for SetColumns. A non-empty FieldName selects a user-defined field and
  /// takes priority over ColumnId; otherwise ColumnId must be 0 or more. The parameterless
  /// constructor sets ColumnId to -1, which SetColumns rejects unless a FieldName is set later.
  /// </summary>
  [Serializable]
  public class ClientColumn
  {
    public ClientColumn()
    {
      ColumnId = -1;
      FieldName = "";
      Width = -1;
    }

    public ClientColumn(int columnId, int width)
    {
      ColumnId = columnId;
      Width = width;
    }

    public ClientColumn(string fieldName, int width)
    {
      FieldName = fieldName;
      Width = width;
    }

    public int ColumnId { get; set; } // > 0 for builtin cols
    public string FieldName { get; set; } // non-NULL for UDFs
    public int Width { get; set; } // default = -1
  };

  /// <summary>
  /// Collects the column list and sort settings that SetColumns serializes. With the defaults (-1
  /// and an empty string), neither sort column nor sort field is sent.
  /// </summary>
  [Serializable]
  public class SetColumnsOptions
  {
    public SetColumnsOptions()
    {
      Columns = new List<ClientColumn>();
      SortColumnId = -1 ; // Unknown
      SortFieldName = "";
      SortDirection = SortDirection.Ascending;
    }
    
    public IList<ClientColumn> Columns { get; set; }
    
    // SortColumnId takes precedence; exactly one of these two
    // members should be non-default
    public int SortColumnId { get; set; }
    public string SortFieldName { get; set; }
    public SortDirection SortDirection { get; set; }
    public bool AreColumnsPersistent { get; set; } 
  };

  [Serializable]
  public class GeneratePagesOptions
  {
    /// <summary>
    /// The defaults show the dialog and make PdfPassword an empty string, so the parameter is not
    /// null unless a caller sets it so.
    /// </summary>
    public GeneratePagesOptions()
    {
      ShowUI = true;
      PdfPassword = "";
    }

    public bool ShowUI { get; set; }
    public bool ForceSnapshot { get; set; }
    public string PdfPassword { get; set; }
  }


  [Serializable]
  public class StartBusinessProcessOptions
  {
    /// <summary>
    /// An empty name combined with a BusinessProcessId of 0 leaves no process chosen, and
    /// StartBusinessProcess then throws.
    /// </summary>
    public StartBusinessProcessOptions()
    {
      BusinessProcessName = "";
      ShowUI = true;
    }

    public int BusinessProcessId { get; set; }
    public string BusinessProcessName { get; set; }
    public bool ShowUI { get; set; }
  }

  public class MainWindow : ClientWindow
  {
    internal MainWindow(ClientInstance client)
      : base(client)
    {
    }

    public override ClientWindowType GetWindowType()
    {
      return(ClientWindowType.Main); 
    }

    public IList<int> GetSelectedEntries()
    {
      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      List<Dictionary<string, string>> list = 
	  Util.ExecuteCommand(m_client.m_client, 
	  "GetSelectedEntries", parameters);

      List<int> entries = new List<int>();
      // Only a reply with exactly one row is read; zero rows or several rows give an empty list.
      if (list.Count == 1)
      {
	string r = list[0]["SelectedEntries"];
	if (r.Length > 0)
	{
	  // Split always returns at least one element,
	  // so r.Split().Length > 0
	  string[] results = r.Split(new char[] { ',' });

	  // Make sure there's enough space (avoids
	  // repeated reallocations
	  if (entries.Capacity < entries.Count + results.Length)
	    entries.Capacity += results.Length;

	  // Every item must parse as an integer, or Int32.Parse throws. For example, "12,15" yields
	  // [12, 15].
	  foreach (string s in results)
	    entries.Add(Int32.Parse(s));;
	}
      }
      return (entries);
    }

    
    /// <summary>
    /// Sends the credentials from launchOptions, replacing null values with empty strings. Returns
    /// true only when the first reply row containing a "Success" key holds "1"; if no row has that
    /// key, it returns false.
    /// </summary>
    internal bool LogIn(LaunchOptions launchOptions)
    {
	Dictionary<string, string> parameters = Util.GetNewDictionary();
	parameters["HWND"] = m_hwnd.ToString();
	parameters["ServerName"] = launchOptions.ServerName ?? "";
	parameters["DatabaseName"] = launchOptions.RepositoryName ?? "";
	parameters["UserName"] = launchOptions.UserName ?? "";
	parameters["Password"] = launchOptions.Password ?? "";
	List<Dictionary<string, string>> list = 
	    Util.ExecuteCommand(m_client.m_client, 
	    "LoginWindow", parameters);
	
	for (int i = 0; i < list.Count; i++)
	  if (list[i].ContainsKey("Success"))
	    return(list[i]["Success"] == "1");

	return (false);
    }

    public void SetSelectedEntries(IEnumerable<int> listEntryIDs)
    {
      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();

      // Joins the ids with commas, for example 5, 9, 12 become "5,9,12". A null or empty sequence
      // sends an empty string, so the command still goes out.
      StringBuilder sb = new StringBuilder();
      if (listEntryIDs != null)
      {
	bool first = true;
        foreach (int id in listEntryIDs)
	{
	  if (! first)
	    sb.Append(',');
	  else
	    first = false;
	  sb.Append(id.ToString());
	}
      }
      parameters["SelectedEntries"] = sb.ToString();
      Util.ExecuteCommand(m_client.m_client, "SetSelectedEntries", parameters);
    }

    public IList<ContextHitInfo> GetSelectedContextHits()
    {
      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      List<Dictionary<string, string>> list = 
	  Util.ExecuteCommand(m_client.m_client, 
	  "GetSelectedContextHits", parameters);
      // Presizes the result list to the number of reply rows, one hit per row.
      List<ContextHitInfo> results = new List<ContextHitInfo>(list.Count);
      for (int i = 0; i < list.Count; i++) 
      { 
	Dictionary<string, string> d = list[i];
	ContextHitInfo hit = new ContextHitInfo();
        // Every row must contain all six keys, or the Dictionary indexer throws
        // KeyNotFoundException. The four numeric values must parse as integers.
        hit.EntryId = Int32.Parse(d["EntryID"]);
        hit.PageNumber = Int32.Parse(d["PageNum"]);
        // The integer is cast directly to the enum, so any value the client sends is kept as-is.
        hit.HitType = (Obnevio.ClientAutomation.ContextHitType)
	    (Int32.Parse(d["HitType"]));
        hit.AnnotationId = Int32.Parse(d["AnnID"]);
	hit.Context = d["HitInfo"];
	hit.HitText = d["HitText"];
	results.Add(hit);
      } 
      return(results);
    }

    public int GetCurrentFolderId()
    {
      Update();
      if (m_props == null)
	return(0);
      // Int32.Parse throws FormatException if the property is not an integer.
      return(Int32.Parse(m_props["CurrentFolderID"]));
    }

    public string GetCurrentFolderName()
    {
      Update();
      if (m_props == null)
	return ("");
      // Older clients may not have this property
      if (! m_props.ContainsKey("CurrentFolderName"))
	return("");
      return(m_props["CurrentFolderName"]);
    }

    public void SetCurrentFolder(int folderID)
    {
      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      parameters["FolderID"] = folderID.ToString();
      Util.ExecuteCommand(m_client.m_client, "GoToFolder", parameters);
    }

    public void SetColumns(SetColumnsOptions columnoptions)
    {
      if (columnoptions == null)
	throw(new ArgumentNullException("columnoptions"));

      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      
      // A positive SortColumnId takes priority. Otherwise a non-empty SortFieldName is sent along
      // with SortColumn "0". With neither set, no sort column or field is sent, but SortDir and
      // Persist still are.
      if (columnoptions.SortColumnId > 0)
        parameters["SortColumn"] = 
	    columnoptions.SortColumnId.ToString();
      else if (! String.IsNullOrEmpty(columnoptions.SortFieldName))
      {
        parameters["SortField"] = columnoptions.SortFieldName;
	parameters["SortColumn"] = "0";
      }

      parameters["SortDir"] = 
	  (columnoptions.SortDirection == SortDirection.Ascending) ? 
	  "asc" : "desc";

      parameters["Persist"] = (columnoptions.AreColumnsPersistent) ?
	  "1" : "0";

      // Columns are joined with ';' and each is written as "id,width" or F"field",width. For
      // example, column 3 at width 120 and field A;B at width -1 give 3,120;F"A&semiB",-1.
      StringBuilder sb = new StringBuilder();
      foreach(ClientColumn col in columnoptions.Columns)
      {
	if (sb.Length > 0)
	  sb.Append(";");
	if (! String.IsNullOrEmpty(col.FieldName))
	{
	  // Escape the '&', ';', '"' characters
	  String s = col.FieldName;
	  // '&' must be replaced first; otherwise the '&' added by the later replacements would be
	  // escaped a second time.
	  s = s.Replace("&", "&amp");
	  s = s.Replace(";", "&semi");
	  s = s.Replace("\"", "&quot");

	  sb.Append("F\"");
	  sb.Append(s);
	  sb.Append("\"");
	}
	else if (col.ColumnId >= 0)
	  sb.Append(col.ColumnId.ToString());
	else
	  throw (new ArgumentException("Invalid column definition", 
	  "columnoptions"));

	// Every column gets its width appended, including the default -1.
	sb.AppendFormat(CultureInfo.InvariantCulture, ",{0}", col.Width); 
      }

	  parameters["Columns"] = sb.ToString();
      Util.ExecuteCommand(m_client.m_client, "SetColumns", parameters);
    }

    /// <summary>
    /// Sends OpenDocument with the current repository's connection GUID, the window handle, and the
    /// open options added by Util.AddOpenDocumentProperties. It throws if there is no current
    /// connection.
    /// </summary>
    private bool OpenDocument(int entryid, string path,
	OpenOptions options)
    {
      if (options == null)
        throw(new ArgumentNullException("options"));
      
      Dictionary<string, string> parameters = Util.GetNewDictionary();
      RepositoryConnection conn = GetCurrentRepository();
      if (conn == null)
	throw(new Exception("Error retrieving current connection"));
      parameters["ConnectionGUID"] = conn.ConnectionGuid.ToString();

      parameters["HWND"] = m_hwnd.ToString();
      // A positive entryid is sent as "ID" and the path is ignored. Otherwise the path is sent, so
      // in that case path must not be null.
      if (entryid > 0)
	parameters["ID"] = entryid.ToString();
      else
	parameters["Path"] = path.ToString();

      Util.AddOpenDocumentProperties(options, parameters);
      // This call can either succeed or fail
      Util.ExecuteCommand(m_client.m_client, "OpenDocument", parameters);
      return(false);
    }

    public bool OpenDocumentById(int entryid, OpenOptions options)
    {
	return(OpenDocument(entryid, "", options));
    }

    public bool OpenDocumentByPath(string path, OpenOptions options)
    {
	return(OpenDocument(0, path, options));
    }

    public void PrintById(int entryid, PrintOptions options)
    {
      Print(entryid, options);
    }

    public void ExportById(int entryid, ExportOptions options)
    {
      // Wraps the single id so that both overloads share one export path.
      int[] entryids = new int [] { entryid } ;
      ExportById(entryids, options);
    }

    public void ExportById(IEnumerable<int> entryids, 
      ExportOptions options)
    {
	// Unlike GeneratePages, an empty sequence is not rejected here and is handed on to
	// Util.Export.
	if (entryids == null)
	    throw(new ArgumentNullException("entryids", "No entries specified"));

	if (options == null)
	    throw(new ArgumentNullException("options"));

	Util.Export(options, m_client.m_client, entryids, 
	  GetCurrentRepository().ConnectionGuid.ToString(), m_hwnd);
    }

    public IEnumerable<int> LaunchSearch(SearchOptions options)
    {
      if (options == null)
        throw(new ArgumentNullException("options"));

      return (Util.LaunchSearch(options, m_client.m_client, null, m_hwnd));
    }

    public void GeneratePages(IEnumerable<int> entryids,
      GeneratePagesOptions options)
    {
      if (entryids == null) 
	throw(new ArgumentNullException("entryids", 
	"No entries specified."));

      if (options == null) 
	throw(new ArgumentNullException("options"));

      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      parameters["ShowDialog"] = options.ShowUI ? "1" : "0";
      parameters["ForceSnapshot"] = options.ForceSnapshot ? "1" : "0";
      // The password is sent as given; its constructor default is an empty string.
      parameters["PdfPassword"] = options.PdfPassword;

	  StringBuilder sb = new StringBuilder();
      bool first = true;
      foreach (int id in entryids)
      {
	if (! first)
	  sb.Append(',');
	else
	  first = false;
	sb.Append(id.ToString());
      }
      // An empty sequence leaves sb empty and is rejected, so the command goes out only with at
      // least one id, for example "4,8".
      if (sb.Length == 0)
	throw(new ArgumentException("No entries specified.", "entryids"));
      parameters["EntryIDs"] = sb.ToString();
      Util.ExecuteCommand(m_client.m_client, "GeneratePages", parameters);
    }

    public void StartBusinessProcess(IEnumerable<int> entryids,
      StartBusinessProcessOptions options)
    {
      if (entryids == null) 
	throw(new ArgumentNullException("entryids", 
	"No entries specified."));

      if (options == null) 
	throw(new ArgumentNullException("options"));

      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      parameters["ShowDialog"] = options.ShowUI ? "1" : "0";
      // A positive id takes priority over the name. BusinessProcessName must not be null here
      // because its Length is read.
      if (options.BusinessProcessId > 0)
	parameters["BusinessProcessID"] = 
	    options.BusinessProcessId.ToString();
      else if (options.BusinessProcessName.Length > 0)
	parameters["BusinessProcessName"] = options.BusinessProcessName;
      else
	throw(new ArgumentException(
	"No business process specified", "options"));

      StringBuilder sb = new StringBuilder();
      bool first = true;
      foreach (int id in entryids)
      {
	if (! first)
	  sb.Append(',');
	else
	  first = false;
	sb.Append(id.ToString());
      }
      // As in GeneratePages, an empty id sequence throws before any command is sent.
      if (sb.Length == 0)
	throw(new ArgumentException("No entries specified.", "entryids"));
      parameters["EntryIDs"] = sb.ToString();
      Util.ExecuteCommand(m_client.m_client, "StartBusinessProcess", 
	  parameters);
    }

    public void ShowBusinessProcessHistory(int entryid, 
	long businessprocessentityid, WindowPosition position)
    {
      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      parameters["EntryID"] = entryid.ToString();
      parameters["BPEID"] = businessprocessentityid.ToString();
      if (position != null)
      {
	// Sends the four coordinates in invariant culture followed by a fixed 0. For example, Left 10,
	// Top 20, Right 400, Bottom 300 give "10,20,400,300,0". A null position omits the parameter
	// entirely.
	parameters["Position"] = 
	    String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},0", 
	    position.Left, position.Top, position.Right, position.Bottom);
      }
      Util.ExecuteCommand(m_client.m_client, "BusinessProcessHistory",
	  parameters);
    }
  }

}
