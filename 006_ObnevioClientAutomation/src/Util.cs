/*
 * Shared plumbing for the automation wrapper. It builds the string property dictionaries that
 * every command takes and flattens them into a variant array of alternating names and values. It
 * then calls ExecuteAutomationCommand on the client's COM object and turns the reply back into a
 * list of dictionaries, throwing when the reply carries an error code. Search, export and
 * document-open helpers translate option objects into protocol properties, with "1"/"0" for
 * booleans and integer strings for enums. Registry helpers locate the machine Software root and
 * copy key trees.
 */
using Obnevio.ClientAutomation.Interop;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;
using System.Linq;

namespace Obnevio.ClientAutomation
{
  internal static class Util
  {
    // return the key that unlocks the automation
    public static string GetActivationKey()
    {
      return "YOUR-ACTIVATION-KEY";
    }

    // return the protocol version that this object supports
    public static string GetAutomationVersion()
    {
      return "1.0";
    }

    /// <summary>
    /// A 64-bit process opens Software\Wow6432Node and a 32-bit one opens Software, both under
    /// HKEY_LOCAL_MACHINE. The result is null when the key does not exist.
    /// </summary>
    public static RegistryKey GetSoftwareRoot(bool writable)
    {
      string softwaredir = IntPtr.Size == 8 ? @"Software\Wow6432Node" : @"Software";
      return Registry.LocalMachine.OpenSubKey(softwaredir, writable);
    }

    // return standard hashtable to use with all commands
    public static Dictionary<string, string> GetActivationProps()
    {
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      hashtable["Key"] = Util.GetActivationKey();
      hashtable["ProtocolVersion"] = Util.GetAutomationVersion();
      FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
      hashtable["CATVersion"] = fileVersionInfo.FileVersion;
      return hashtable;
    }

    /// <summary>
    /// Flag enums are sent as their combined integer, so the Fields and Tags metadata tabs send 18.
    /// The window position is added only when set, as left,top,right,bottom,maximized in invariant
    /// culture, for example 10,20,810,620,0.
    /// </summary>
    public static void AddOpenDocumentProperties(OpenOptions options, Dictionary<string, string> hashtable)
    {
      hashtable["OpenType"] = ((int)options.OpenStyle).ToString();
      hashtable["PageNum"] = options.PageNumber.ToString();
      hashtable["MetadataTabs"] = ((int)options.MetadataVisibleTabs).ToString();
      hashtable["MetadataStartTab"] = ((int)options.MetadataStartTab).ToString();
      hashtable["OpenReadOnly"] = options.ReadOnly ? "1" : "0";
      hashtable["DocViewerPanes"] = ((int)options.VisiblePanes).ToString();
      if (options.Position != null)
      {
        hashtable["Position"] = String.Format(CultureInfo.InvariantCulture,
            "{0},{1},{2},{3},{4}",
            options.Position.Left, options.Position.Top,
            options.Position.Right, options.Position.Bottom,
            options.Position.IsMaximized ? "1" : "0");
      }
    }
    
    /// <summary>
    /// ConnectionGUID and HWND are added only when given. Results are parsed only when
    /// EagerlyRetrieveResults is set and exactly one property set comes back. Its Results value is
    /// a comma-separated list such as "12,40,7", which gives [12, 40, 7], and an empty value gives
    /// an empty list. Every item must parse as an integer.
    /// </summary>
    public static List<int> LaunchSearch(SearchOptions options, ILFClientAutomation client, String connectionguid, IntPtr hwnd)
    {
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      if (!String.IsNullOrEmpty(connectionguid))
      {
        hashtable["ConnectionGUID"] = connectionguid;
      }
      if (hwnd != IntPtr.Zero)
      {
        hashtable["HWND"] = hwnd.ToString();
      }

      hashtable["Query"] = options.Query;
      hashtable["OpenIfOneResult"] = options.OpenIfOneResult ? "1" : "0";
      hashtable["OpenMode"] = ((int)options.OpenDocumentMode).ToString();
      hashtable["NewWindow"] = options.NewWindow ? "1" : "0";
      hashtable["ReturnResults"] = options.EagerlyRetrieveResults ? "1" : "0";
      hashtable["LeftPane"] = ((int)options.LeftPaneDisplay).ToString();

      var props = ExecuteCommand(client, "Search", hashtable);

      List<int> results = new List<int>();
      if (options.EagerlyRetrieveResults && props.Count == 1)
      {
        string strList = props[0]["Results"];
        if (strList.Length > 0)
        {
          string[] array = strList.Split(',');
          // Grows the capacity once so that every ID fits before any is added.
          if (results.Capacity < results.Count + array.Length)
          {
            results.Capacity += array.Length;
          }
          foreach (string id in array)
          {
            results.Add(int.Parse(id));
          }
        }
      }

      return results;
    }

    /// <summary>
    /// Entry IDs are joined with commas, so [3, 9] becomes "3,9", and an empty sequence throws
    /// ArgumentException before anything is sent. Pages is sent only when a page range set with at
    /// least one range exists. ImageFormat is sent only for image export with a format other than
    /// Default; Png, for example, sends 21.
    /// </summary>
    public static void Export(
        ExportOptions options,
        ILFClientAutomation client,
        IEnumerable<int> ids,
        String connectionguid,
        IntPtr hwnd)
    {
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      if (!String.IsNullOrEmpty(connectionguid))
      {
        hashtable["ConnectionGUID"] = connectionguid;
      }
      if (hwnd != IntPtr.Zero)
      {
        hashtable["HWND"] = hwnd.ToString();
      }

      var sb = new StringBuilder();

      bool first = true;
      foreach (var id in ids)
      {
        if (!first)
        {
          sb.Append(',');
        }
        else
        {
          first = false;
        }

        sb.Append(id.ToString());
      }

      if (sb.Length == 0)
      {
        throw new ArgumentException("No entries specified");
      }

      hashtable["EntryIDs"] = sb.ToString();
      hashtable["NoPrompt"] = options.DoNotPrompt ? "1" : "0";
      hashtable["MultipageFile"] = options.UseMultiPageFile ? "1" : "0";
      if (options.PageNumbers != null && options.PageNumbers.RangeCount != 0)
      {
        hashtable["Pages"] = options.PageNumbers.ToString();
      }

      // A DocumentPart outside the three named values sends no Type property, and the same holds
      // for ConflictOption below.
      if (options.DocumentPart == ExportType.Edoc)
      {
        hashtable["Type"] = "edoc";
      }
      else if (options.DocumentPart == ExportType.Images)
      {
        hashtable["Type"] = "images";
        if (options.ImageFormat != ImageType.Default)
        {
          hashtable["ImageFormat"] = ((int)options.ImageFormat).ToString();
        }
      }
      else if (options.DocumentPart == ExportType.Text)
      {
        hashtable["Type"] = "text";
      }

      if (!String.IsNullOrEmpty(options.DestinationPath))
      {
        hashtable["Path"] = options.DestinationPath;
      }

      if (options.ConflictOption == ExportConflictOption.Prompt)
      {
        hashtable["ConflictOption"] = "ask";
      }
      else if (options.ConflictOption == ExportConflictOption.Rename)
      {
        hashtable["ConflictOption"] = "rename";
      }
      else if (options.ConflictOption == ExportConflictOption.Overwrite)
      {
        hashtable["ConflictOption"] = "overwrite";
      }
      else if (options.ConflictOption == ExportConflictOption.Skip)
      {
        hashtable["ConflictOption"] = "skip";
      }

      Util.ExecuteCommand(client, "Export", hashtable);
    }

    // Make a .net dictionary from an object[name1, value1, name2, value2, ...] array
    public static Dictionary<string, string> GetProperties(object objArray)
    {
      // Reads names at even positions and values at odd ones, and a non-array input gives an empty
      // dictionary. The length must be even, or GetValue(i + 1) throws for the last name. A
      // repeated name keeps its last value, and a null name throws ArgumentNullException from the
      // indexer.
      Dictionary<string, string> hashtable = Util.GetNewDictionary();
      if (objArray is System.Array)
      {
        Array array = objArray as Array;
        for (int i = 0; i < array.Length; i += 2)
        {
          string strName = array.GetValue(i) as string;
          string strValue = array.GetValue(i + 1) as string;
          hashtable[strName] = strValue;
        }
      }

      return hashtable;
    }

    public static Dictionary<string, string> GetNewDictionary()
    {
      // Keys compare with InvariantCultureIgnoreCase, so a lookup such as "Name" matches whatever
      // case the client used.
      return new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Names go at even positions and values at odd ones, in dictionary enumeration order, which is
    /// the layout GetProperties reads back. VariantWrapper makes the array marshal to COM as a
    /// by-reference VARIANT.
    /// </summary>
    public static object DictionaryToVariant(Dictionary<string, string> hashtable)
    {
      object[] array = new object[hashtable.Count * 2];

      int index = 0;
      foreach (KeyValuePair<string, string> pair in hashtable)
      {
        array[index++] = pair.Key;
        array[index++] = pair.Value;
      }

      return new VariantWrapper(array);
    }

    /// <summary>
    /// A null client means the owner has been disposed. A reply that is not an array yields an
    /// empty list. When the first element is a string, the array is one flat name/value set and
    /// becomes a one-element list. Otherwise each element is read as its own flat set, such as one
    /// per toolbar for GetToolbars.
    /// </summary>
    public static List<Dictionary<string, string>> ExecuteCommand(ILFClientAutomation client, string strCommandName, Dictionary<string, string> inProps)
    {
      if (client == null)
      {
        throw new Exception("Object has been disposed");
      }

      object vInProps = null;
      if (inProps != null)
      {
        vInProps = DictionaryToVariant(inProps);
      }

      object results = client.ExecuteAutomationCommand(strCommandName, ref vInProps);

      List<Dictionary<string, string>> databases = new List<Dictionary<string, string>>();

      if (results is Array)
      {
        // Must run before the parsing below, because an error reply also arrives as an array but
        // starts with an integer code.
        HandleError(results);

        Array outerarray = results as Array;
        if (outerarray.Length > 0)
        {
          // check whether this is an array of one dictionary or an array of dictionaries
          if (outerarray.GetValue(0) is string)
          {
            // outerarray is an array of one dictionary
            databases = new List<Dictionary<string, string>>(1);
            var properties = GetProperties(outerarray);
            databases.Add(properties);
          }
          else
          {
            // outerarray is an array of dictionaries
            databases = new List<Dictionary<string, string>>(outerarray.Length);
            for (int i = 0; i < outerarray.Length; ++i)
            {
              var properties = GetProperties(outerarray.GetValue(i));
              databases.Add(properties);
            }
          }
        }
      }

      return databases;
    }

    /// <summary>
    /// An array whose first element is an int is an error reply. Element 0 is the code, wrapped in
    /// ErrorWrapper, and the remaining elements are message lines joined with CRLF and thrown as a
    /// ClientAutomationException. Anything else returns without effect, including an array of
    /// dictionaries.
    /// </summary>
    public static void HandleError(object objErr)
    {
      if (objErr is Array)
      {
        Array array = objErr as Array;
        if (array.Length > 0)
        {
          object ecode = array.GetValue(0);
          if (ecode.GetType().UnderlyingSystemType == typeof(int))
          {
            ErrorWrapper ew = new ErrorWrapper(ecode);
            StringBuilder sb = new StringBuilder();

            for (int i = 1; i < array.Length; i++)
            {
              if (i > 1)
              {
                sb.Append("\r\n");
              }

              string strMessage = array.GetValue(i).ToString();

              sb.Append(strMessage);
            }

            throw new ClientAutomationException(ew.ErrorCode, sb.ToString());
          }
        }
      }
    }

    /// <summary>
    /// Only double quotes are escaped, each as backslash-quote, so a"b becomes a\"b; backslashes
    /// are left unchanged.
    /// </summary>
    public static string EscapeCommandLine(string strParameter)
    {
      return strParameter.Replace("\"", "\\\"");
    }

    /// <summary>
    /// Copies values first, then recurses into each subkey, opening or creating it at the
    /// destination. Same-named destination values are overwritten and others are left in place, so
    /// the result is a merge. SetValue without a kind infers the kind from the object, so an int is
    /// written as a DWORD and a string as REG_SZ.
    /// </summary>
    public static void CopyRegistryKey(RegistryKey srcKey, RegistryKey dstKey)
    {
      foreach (string value in srcKey.GetValueNames())
      {
        object objValue = srcKey.GetValue(value);
        dstKey.SetValue(value, objValue);
      }

      foreach (string name in srcKey.GetSubKeyNames())
      {
        using (RegistryKey subkey = srcKey.OpenSubKey(name, false))
        {
          RegistryKey newSubKey = dstKey.OpenSubKey(name, true);
          try
          {
            if (newSubKey == null)
            {
              newSubKey = dstKey.CreateSubKey(name);
            }

            // be careful about deleting all of the settings in this subtree instead
            Util.CopyRegistryKey(subkey, newSubKey);
          }
          finally
          {
            if (newSubKey != null)
            {
              newSubKey.Close();
            }
          }
        }
      }
    }
  }
}
