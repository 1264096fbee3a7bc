/*
 * Reads and changes the toolbars of one client window type, main or document viewer. Custom button
 * definitions live under the current user's Profile\Toolbars registry key as subkeys named Custom1
 * to Custom99, which map to command IDs from 32900. They are read into a lazily filled list that
 * every change resets to null. Toolbars and their buttons are listed and edited by sending
 * commands to a hidden client instance that is launched when first needed, and their lists are
 * cached the same way. Any toolbar or button edit sets a flag, so that Dispose tells every other
 * running client that toolbars changed before it closes the hidden client.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Obnevio.ClientAutomation
{
  public class ToolbarManager : IDisposable
  {
    private ClientManager m_client;
    private ClientWindowType m_windowtype;
    /// <summary>
    /// Cached custom button definitions. Null means not yet read or invalidated, and it stays null
    /// while the registry key is absent.
    /// </summary>
    private List<CustomButtonInfo> m_toolbarinfo;
    private ClientInstance m_hiddenclient;
    /// <summary>
    /// Cached toolbar names for this window type; null makes GetToolbars ask the hidden client
    /// again.
    /// </summary>
    private List<string> m_toolbars;
    /// <summary>
    /// Holds the buttons of one toolbar only; m_toolbarbuttonsname records which toolbar the list
    /// belongs to.
    /// </summary>
    private List<ToolbarButtonInfo> m_toolbarbuttons;
    private string m_toolbarbuttonsname;
    /// <summary>
    /// Set by any toolbar or button edit; tells Dispose to broadcast ToolbarsChanged to the other
    /// client instances.
    /// </summary>
    private bool m_blockOtherClientToolbarChanges;

    /// <summary>
    /// Custom button N (registry subkey CustomN) has command ID CUSTOM_TOOLBAR_FIRST + N - 1, so
    /// Custom1 is 32900 and Custom99 is 32998.
    /// </summary>
    public const int CUSTOM_TOOLBAR_FIRST = 32900;
    public const int CUSTOM_TOOLBAR_LAST = 32999;
    internal const string m_strCustomToolbarRegPath = @"Software\Obnevio\Client8\Profile\Toolbars";

    internal ToolbarManager(ClientManager client, ClientWindowType windowtype)
    {
      if (client == null)
      {
        throw new InvalidOperationException("Invalid client object");
      }

      this.m_client = client;
      this.m_windowtype = windowtype;
    }

    /// <summary>
    /// After an edit, broadcasts ToolbarsChanged to every client instance except the hidden one.
    /// Errors from each client and from enumeration are swallowed, so Dispose does not throw. The
    /// hidden client is then closed and dropped, so a later toolbar call would launch a fresh one.
    /// </summary>
    public void Dispose()
    {
      if (this.m_blockOtherClientToolbarChanges)
      {
        try
        {
          // Stays 0 when no hidden client was launched.
          int hiddenProcessId = 0;
          if (this.m_hiddenclient != null)
          {
            hiddenProcessId = this.m_hiddenclient.ProcessID;
          }

          foreach (var client in this.m_client.GetAllClientInstances())
          {
            // don't send this to our own instance, since we'll refresh toolbars when we dispose this object
            if (client.ProcessID != hiddenProcessId)
            {
              Dictionary<string, string> db = Util.GetActivationProps();
              try
              {
                Util.ExecuteCommand(client.m_client, "ToolbarsChanged", db);
              }
              catch (Exception)
              {
                // this is the first time we've sent this command, so proceed quietly if the command is unrecognized
              }
            }
          }
        }
        catch (Exception)
        {
          // not a lot we can do...
        }
      }

      try
      {
        if (this.m_hiddenclient != null)
        {
          this.m_hiddenclient.Close(false);
        }
      }
      catch (Exception)
      {
        // not a lot we can do...
      }

      this.m_hiddenclient = null;
    }

    // we cannot set these customizations through the object model, so we overwrite them in the registry
    private void CopyToolbarRegistry(ClientWindowType windowtype)
    {
      using (RegistryKey SOFTWARE = Util.GetSoftwareRoot(true))
      {
        using (RegistryKey localkey = Registry.CurrentUser.OpenSubKey(@"Software\Obnevio\Client8", false))
        {
          if (localkey == null)
          {
            // Returns before copying anything, including the custom buttons, when the user has no
            // Client8 key.
            return;
          }

          RegistryKey remotekey = SOFTWARE.OpenSubKey(@"Obnevio\Client8", true);
          try
          {
            if (remotekey == null)
            {
              remotekey = SOFTWARE.CreateSubKey(@"Obnevio\Client8");
            }

            foreach (string name in localkey.GetSubKeyNames())
            {
              if ((windowtype == ClientWindowType.DocumentViewer && name.StartsWith("DocumentToolbars")) ||
                  (windowtype == ClientWindowType.Main && name.StartsWith("Toolbars")))
              {
                using (RegistryKey key = localkey.OpenSubKey(name, false))
                {
                  RegistryKey remotekey2 = remotekey.OpenSubKey(name, true);
                  try
                  {
                    if (remotekey2 == null)
                    {
                      remotekey2 = remotekey.CreateSubKey(name);
                    }

                    // be careful about deleting all of the settings in this subtree instead
                    Util.CopyRegistryKey(key, remotekey2);
                  }
                  finally
                  {
                    if (remotekey2 != null)
                    {
                      remotekey2.Close();
                    }
                  }
                }
              }
            }
          }
          finally
          {
            if (remotekey != null)
            {
              remotekey.Close();
            }
          }
        }

        using (RegistryKey localkey = Registry.CurrentUser.OpenSubKey(ToolbarManager.m_strCustomToolbarRegPath, false))
        {
          if (localkey != null)
          {
            RegistryKey remotekey = SOFTWARE.OpenSubKey(@"Obnevio\Client8\Profile\Toolbars", true);
            try
            {
              if (remotekey == null)
              {
                remotekey = SOFTWARE.CreateSubKey(@"Obnevio\Client8\Profile\Toolbars");
              }

              Util.CopyRegistryKey(localkey, remotekey);
            }
            finally
            {
              if (remotekey != null)
              {
                remotekey.Close();
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Writes the layout for this manager's window type as the machine-wide default.
    /// </summary>
    public void SaveCurrentAsDefault()
    {
      this.CopyToolbarRegistry(this.m_windowtype);
    }

    /// <summary>
    /// Gets the number of custom toolbar buttons.
    /// </summary>
    public int GetCustomToolbarButtonCount()
    {
      // Returns 0 when the Profile\Toolbars key does not exist, because the list then stays null.
      this.GetCustomButtonInfo();

      if (this.m_toolbarinfo == null)
      {
        return 0;
      }

      return this.m_toolbarinfo.Count;
    }

    /// <summary>
    /// Retrieves the description for the specified button.
    /// </summary>
    /// <param name="index">The index of the button.</param>
    /// <returns>The information for the button.</returns>
    public CustomButtonInfo GetCustomToolbarButton(int index)
    {
      // The index is a position in the list read by GetCustomButtonInfo, in the order the registry
      // returns subkey names; it is not the command ID or the CustomN number.
      this.GetCustomButtonInfo();

      if (this.m_toolbarinfo == null)
      {
        throw new Exception("Error retrieving toolbar details");
      }

      if (index < 0 || index >= this.m_toolbarinfo.Count)
      {
        throw new ArgumentOutOfRangeException("index");
      }

      return this.m_toolbarinfo[index];
    }

    /// <summary>
    /// Adds a custom toolbar button.
    /// </summary>
    /// <param name="buttonInfo">The information for the button to add.</param>
    /// <returns>The unique ID of the button that is added.</returns>
    public int AddCustomToolbarButton(CustomButtonInfo buttonInfo)
    {
      if (buttonInfo == null)
      {
        throw new ArgumentNullException("buttonInfo");
      }

      this.GetCustomButtonInfo();

      const string ToolbarsRegKey = @"Software\Obnevio\Client8\Profile\Toolbars";
      RegistryKey regkey = Registry.CurrentUser.OpenSubKey(ToolbarsRegKey, true);
      if (regkey == null)
      {
        regkey = Registry.CurrentUser.CreateSubKey(ToolbarsRegKey);
      }

      if (regkey == null)
      {
        throw new Exception("Error writing to registry");
      }

      int id = 0;

      try
      {
        // find the first vacant registry key
        string[] strKeys = regkey.GetSubKeyNames();
        id = 0;
        // Takes the lowest N from 1 to 99 with no subkey named CustomN in any case, which fills
        // gaps left by removals. For example, with Custom1 and Custom3 present, id becomes 2 and
        // the returned command ID is 32901.
        for (int key = 1; key <= 99; ++key)
        {
          bool inuse = false;
          foreach (string existingkey in strKeys)
          {
            if (string.Compare(existingkey, "Custom" + key.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
              inuse = true;
              break;
            }
          }

          if (!inuse)
          {
            id = key;
            break;
          }
        }

        // Every name from Custom1 to Custom99 is taken.
        if (id == 0)
        {
          throw new InvalidOperationException("Maximum number of custom buttons reached");
        }

        using (RegistryKey keyname = regkey.CreateSubKey("Custom" + id.ToString()))
        {
          // The description goes in the key's default (unnamed) value, which is where
          // GetCustomButtonInfo reads it back.
          keyname.SetValue("", buttonInfo.Description);
          keyname.SetValue("Command", buttonInfo.Command);
          keyname.SetValue("Icon", buttonInfo.IconPath);
        }
      }
      finally
      {
        regkey.Close();
      }

      // cause us to re-enumerate the buttons
      this.m_toolbarinfo = null;
      // Converts the slot back to a command ID, the inverse of the parsing in GetCustomButtonInfo.
      return CUSTOM_TOOLBAR_FIRST + (id - 1);
    }

    /// <summary>
    /// Deletes a custom toolbar button.
    /// </summary>
    /// <param name="index">The index of the button to delete.</param>
    public void RemoveCustomToolbarButton(int index)
    {
      this.GetCustomButtonInfo();

      if (index < 0 || index >= this.m_toolbarinfo.Count)
      {
        throw new ArgumentOutOfRangeException("index");
      }

      const string ToolbarsRegKey = @"Software\Obnevio\Client8\Profile\Toolbars";
      RegistryKey regkey = Registry.CurrentUser.OpenSubKey(ToolbarsRegKey, true);
      try
      {
        if (regkey == null)
        {
          regkey = Registry.CurrentUser.CreateSubKey(ToolbarsRegKey);
        }

        if (regkey == null)
        {
          throw new Exception("Error writing to registry");
        }

        CustomButtonInfo info = this.m_toolbarinfo[index];
        // Derives the subkey name from the button's command ID: ID 32901 gives Custom2.
        string strKeyname = "Custom" + (info.Id - CUSTOM_TOOLBAR_FIRST + 1);
        // DeleteSubKey throws ArgumentException when the subkey no longer exists.
        regkey.DeleteSubKey(strKeyname);
      }
      finally
      {
        if (regkey != null)
        {
          regkey.Close();
        }
      }

      // cause us to re-enumerate the buttons
      this.m_toolbarinfo = null;
    }

    /// <summary>
    /// Retrieves a list of all of the custom buttons' descriptions.
    /// </summary>
    private void GetCustomButtonInfo()
    {
      if (this.m_toolbarinfo != null)
      {
        // already initialized
        return;
      }

      string[] customkeys;
      const string ToolbarsRegKey = @"Software\Obnevio\Client8\Profile\Toolbars";
      using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(ToolbarsRegKey, false))
      {
        // m_toolbarinfo stays null here, so the next call reads the registry again.
        if (regkey == null)
        {
          // no keys exist
          return;
        }

        customkeys = regkey.GetSubKeyNames();
      }

      // Only subkeys whose names start with CUSTOM in any case are kept. The rest of each such
      // name must parse as an integer, or int.Parse throws FormatException and the read stops.
      this.m_toolbarinfo = new List<CustomButtonInfo>(customkeys.Length);

      foreach (string indexkey in customkeys)
      {
        CustomButtonInfo info = new CustomButtonInfo();
        if (string.Compare(indexkey, 0, "CUSTOM", 0, 6, System.StringComparison.OrdinalIgnoreCase) == 0)
        {
          using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(ToolbarsRegKey + @"\" + indexkey, false))
          {
            // Custom5 gives ID 32900 + 5 - 1 = 32904.
            info.Id = CUSTOM_TOOLBAR_FIRST + int.Parse(indexkey.Substring(6)) - 1;
            // The as cast yields null for a missing value or one that is not a string.
            info.Command = subkey.GetValue("Command") as string;
            info.IconPath = subkey.GetValue("Icon") as string;
            info.Description = subkey.GetValue("") as string;
          }

          this.m_toolbarinfo.Add(info);
        }
      }
    }

    /// <summary>
    /// Launches a client once, with no splash screen and a hidden window. All toolbar commands go
    /// to it rather than to a visible instance, and Dispose closes it.
    /// </summary>
    internal void InitHiddenClient()
    {
      if (this.m_hiddenclient == null)
      {
        LaunchOptions options = new LaunchOptions();
        options.ShowSplashScreen = false;
        options.HiddenWindow = true;
        this.m_hiddenclient = m_client.LaunchClient(options);
      }
    }

    /// <summary>
    /// The window type is sent as Main or Doc. Unknown throws InvalidOperationException here before
    /// any hidden client is launched, while the other methods get ArgumentException from
    /// GetWindowTypeString. Each returned property set contributes its Name value in reply order,
    /// which is the order GetToolbarName indexes.
    /// </summary>
    private void GetToolbars()
    {
      if (this.m_toolbars != null)
      {
        // already initialized
        return;
      }

      Dictionary<string, string> hashtable = Util.GetActivationProps();
      if (m_windowtype == ClientWindowType.Main)
      {
        hashtable["WindowType"] = "Main";
      }
      else if (m_windowtype == ClientWindowType.DocumentViewer)
      {
        hashtable["WindowType"] = "Doc";
      }
      else
      {
        throw new InvalidOperationException("Invalid window type");
      }

      this.InitHiddenClient();
      var props = Util.ExecuteCommand(this.m_hiddenclient.m_client, "GetToolbars", hashtable);
      List<string> toolbars = new List<string>(props.Count);
      for (int i = 0; i < props.Count; ++i)
      {
        Dictionary<string, string> tempdb = props[i];
        toolbars.Add(tempdb["Name"]);
      }

      this.m_toolbars = toolbars;
    }

    public int GetToolbarCount()
    {
      this.GetToolbars();
      if (m_toolbars != null)
      {
        return m_toolbars.Count;
      }

      return 0;
    }

    public string GetToolbarName(int index)
    {
      this.GetToolbars();
      if (index < 0 || index >= m_toolbars.Count)
      {
        throw new ArgumentOutOfRangeException("index");
      }

      return m_toolbars[index];
    }

    /// <summary>
    /// Position is sent as the enum's integer, so Top is 0 and Floating is 4. The cached name list
    /// is dropped so the new toolbar shows up on the next read.
    /// </summary>
    public void AddToolbar(string name, ToolbarPosition position)
    {
      Dictionary<string, string> hashtable = Util.GetActivationProps();
      hashtable["WindowType"] = GetWindowTypeString(this.m_windowtype);

      hashtable["ToolbarName"] = name;
      hashtable["Position"] = ((int)position).ToString();
      this.InitHiddenClient();
      Util.ExecuteCommand(this.m_hiddenclient.m_client, "AddToolbar", hashtable);
      this.m_toolbars = null;

      this.m_blockOtherClientToolbarChanges = true;
    }

    /// <summary>
    /// Clearing m_toolbars makes the next count or name read ask the hidden client again.
    /// </summary>
    public void DeleteToolbar(string name)
    {
      Dictionary<string, string> hashtable = Util.GetActivationProps();
      hashtable["WindowType"] = GetWindowTypeString(this.m_windowtype);

      hashtable["ToolbarName"] = name;
      this.InitHiddenClient();
      Util.ExecuteCommand(this.m_hiddenclient.m_client, "DeleteToolbar", hashtable);
      this.m_toolbars = null;

      this.m_blockOtherClientToolbarChanges = true;
    }

    /// <summary>
    /// Maps the window type to the protocol's Main or Doc; Unknown throws ArgumentException.
    /// </summary>
    string GetWindowTypeString(ClientWindowType windowtype)
    {
      if (windowtype == ClientWindowType.Main)
      {
        return "Main";
      }

      if (windowtype == ClientWindowType.DocumentViewer)
      {
        return "Doc";
      }

      throw new ArgumentException("Invalid window type", "windowtype");
    }

    /// <summary>
    /// The cache records which toolbar it holds, and a call naming another toolbar reloads it.
    /// AddButton and RemoveButton clear it.
    /// </summary>
    private void GetToolbarButtons(ClientWindowType windowtype, string toolbar)
    {
      if (m_toolbarbuttons != null && m_toolbarbuttonsname == toolbar)
      {
        // already initialized
        return;
      }

      Dictionary<string, string> hashtable = Util.GetActivationProps();

      hashtable["WindowType"] = GetWindowTypeString(windowtype);

      hashtable["ToolbarName"] = toolbar;
      this.InitHiddenClient();
      var props = Util.ExecuteCommand(this.m_hiddenclient.m_client, "GetToolbarButtons", hashtable);

      m_toolbarbuttons = new List<ToolbarButtonInfo>(props.Count);
      m_toolbarbuttonsname = toolbar;
      for (int i = 0; i < props.Count; ++i)
      {
        Dictionary<string, string> tempdb = props[i];
        ToolbarButtonInfo buttonInfo = new ToolbarButtonInfo();
        // ID must be an integer string. Any Separator value other than "0" marks a separator.
        buttonInfo.Id = int.Parse(tempdb["ID"]);
        buttonInfo.IsSeparator = tempdb["Separator"] != "0";
        m_toolbarbuttons.Add(buttonInfo);
      }
    }

    /// <summary>
    /// Loads the named toolbar's buttons first, which replaces any list cached for a different
    /// toolbar.
    /// </summary>
    public int GetButtonCount(string toolbar)
    {
      GetToolbarButtons(this.m_windowtype, toolbar);

      if (this.m_toolbarbuttons == null)
      {
        return 0;
      }

      return this.m_toolbarbuttons.Count;
    }

    /// <summary>
    /// Index is the button's position on the toolbar in reply order; separators occupy positions
    /// too.
    /// </summary>
    public ToolbarButtonInfo GetButtonInfo(string toolbar, int index)
    {
      GetToolbarButtons(this.m_windowtype, toolbar);

      if (index < 0 || index >= m_toolbarbuttons.Count)
      {
        throw new ArgumentOutOfRangeException("index");
      }

      return m_toolbarbuttons[index];
    }

    /// <summary>
    /// A button ID of 0 is refused. A description is found only when a custom button definition has
    /// the same ID; for any other button the Description property is sent as null.
    /// </summary>
    public void AddButton(string toolbar, ToolbarButtonInfo buttonInfo, int position)
    {
      if (buttonInfo == null)
      {
        throw new ArgumentNullException("buttonInfo");
      }

      if (buttonInfo.Id == 0)
      {
        throw new InvalidOperationException("Invalid button ID");
      }

      this.GetCustomButtonInfo();

      // find the description for the button
      string description = null;
      if (m_toolbarinfo != null)
      {
        foreach (CustomButtonInfo info in m_toolbarinfo)
        {
          if (info.Id == buttonInfo.Id)
          {
            description = info.Description;
            break;
          }
        }
      }

      this.GetToolbarButtons(m_windowtype, toolbar);

      Dictionary<string, string> props = Util.GetNewDictionary();

      props["WindowType"] = GetWindowTypeString(this.m_windowtype);

      props["ToolbarName"] = toolbar;
      props["Position"] = position.ToString();
      props["Description"] = description;
      props["ID"] = buttonInfo.Id.ToString();
      props["Separator"] = buttonInfo.IsSeparator ? "1" : "0";

      this.InitHiddenClient();
      Util.ExecuteCommand(this.m_hiddenclient.m_client, "AddButton", props);

      // Dropping the button cache makes the next read show the change.
      this.m_toolbarbuttons = null;
      this.m_blockOtherClientToolbarChanges = true;
    }

    /// <summary>
    /// id is the button's command ID, sent under the same ID property AddButton uses; it is not the
    /// button's position on the toolbar.
    /// </summary>
    public void RemoveButton(string toolbar, int id)
    {
      GetToolbarButtons(m_windowtype, toolbar);

      Dictionary<string, string> hashtable = Util.GetNewDictionary();

      hashtable["WindowType"] = GetWindowTypeString(this.m_windowtype);

      hashtable["ToolbarName"] = toolbar;
      hashtable["ID"] = id.ToString();
      InitHiddenClient();
      Util.ExecuteCommand(this.m_hiddenclient.m_client, "RemoveButton", hashtable);

      this.m_toolbarbuttons = null;
      this.m_blockOtherClientToolbarChanges = true;
    }
  }
}
