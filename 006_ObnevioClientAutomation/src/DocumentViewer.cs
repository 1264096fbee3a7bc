/*
 * Wraps a client's document viewer window. The getters call Update() and then read string values
 * from the m_props dictionary. GoToPage, Print and Export instead send commands to the client.
 * Each getter returns a neutral value (false, 0, an empty string or an empty PageSet) when m_props
 * is null after Update().
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obnevio.ClientAutomation
{
  public class DocumentViewer : ClientWindow
  {
    internal DocumentViewer(ClientInstance client)
      : base(client)
    {
    }

    public override ClientWindowType GetWindowType()
    {
      return(ClientWindowType.DocumentViewer); 
    }

    public bool IsReadOnly()
    {
      Update();
      if (m_props == null)
        return(false);
      // Any value other than the text "0" reports read-only, so "1" and an empty string both give
      // true.
      return (m_props["ReadOnly"] != "0" ? true : false);
    }

    public void Print(PrintOptions options)
    {
      // Passes 0 where PrintById passes a real entry id.
      Print(0, options);
    }

    public void Export(ExportOptions options)
    {
      if (options == null)
        throw(new ArgumentNullException("options"));

      // Util.Export takes a list of entry ids, so the viewer wraps the id of its open document in
      // a one-element array and adds the current repository's connection GUID.
      int[] entryids = new int[] { GetDocumentId() };
      Util.Export(options, m_client.m_client, entryids,
	  GetCurrentRepository().ConnectionGuid.ToString(), m_hwnd); 
    }

    public void GoToPage(int pagenum)
    {
      Dictionary<string, string> parameters = Util.GetNewDictionary();
      parameters["HWND"] = m_hwnd.ToString();
      // The invariant culture keeps the page number free of locale-specific digits or separators.
      parameters["PageNum"] = pagenum.ToString(CultureInfo.InvariantCulture);
      Util.ExecuteCommand(m_client.m_client, "GoToPage", parameters);
    }

    public int GetDocumentId()
    {
      Update();
      if (m_props == null)
	return (0);
      // Int32.Parse throws FormatException if the stored property is not a plain integer.
      return(Int32.Parse(m_props["DocumentID"]));
    }

    public string GetDocumentName()
    {
      Update();
      if (m_props == null)
	return ("");
      return(m_props["DocumentName"]);
    }

    public int GetCurrentPageNumber()
    {
      Update();
      if (m_props == null)
	return (0);
      return(Int32.Parse(m_props["PageNum"]));
    }

    public int GetPageCount()
    {
      Update();
      if (m_props == null)
	return (0);
      return(Int32.Parse(m_props["PageCount"]));
    }

    public PageSet GetSelectedThumbnails()
    {
      Update();
      PageSet set = new PageSet();
      if (m_props == null)
	return (set);
      // The property is a comma-separated page list. For example, "3,4,7" gives a set holding the
      // ranges 3-4 and 7, because AddPage merges touching pages. An empty string gives an empty
      // set.
      string selected = m_props["SelectedThumbnails"];
      if (selected.Length > 0)
      {
        string[] parts = selected.Split(new char[] { ',' });
        foreach (string s in parts)
        {
          set.AddPage(Int32.Parse(s));
        }
      }
      return (set);
    }
  }
}
