using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.ClientAutomation
{
	/// <summary>
	/// An object representing an open window in the Client
	/// </summary>
	public class ClientWindow
	{
		internal ClientInstance m_client;
		internal Dictionary<string, string> m_props;
		internal IntPtr m_hwnd;
		/// <summary>
		/// DateTime ticks of the last successful GetWindowInfo. Zero means never fetched.
		/// </summary>
		internal long m_lastupdated;

		internal ClientWindow(ClientInstance client)
		{
			this.m_client = client;
		}

		/// <summary>
		/// The window handle of the window.
		/// </summary>
		public IntPtr Hwnd
		{
			get
			{
				return m_hwnd;
			}
		}

		/// <summary>
		/// Checks if the Client window is logged in to a repository.
		/// </summary>
		public bool IsLoggedIn()
		{
			// Depends on Update, so the result can be up to 10 seconds stale.
			return GetCurrentRepository() != null;
		}

		/// <summary>
		/// Gets the window type of the Client window.
		/// </summary>
		public virtual ClientWindowType GetWindowType()
		{
			return ClientWindowType.Unknown;
		}

		/// <summary>
		/// Gets the current repository connection in the Client.
		/// </summary>
		public RepositoryConnection GetCurrentRepository()
		{
			Update();

			if (m_props == null)
				return null;

			// A window that is not logged in carries no ConnectionGUID, and is reported as having
			// no repository.
			if (!m_props.ContainsKey("ConnectionGUID"))
				return null;

			return new RepositoryConnection(m_client, m_props);
		}

		/// <summary>
		/// Gets the window title.
		/// </summary>
		public string GetWindowTitle()
		{
			Update();

			if (m_props == null)
				return "";

			// Throws KeyNotFoundException if the reply lacks WindowTitle. The ?? only covers a
			// null value.
			return m_props["WindowTitle"] ?? "";
		}

		/// <summary>
		/// Refreshes the data for this Client window. Only works for Browse and Document View windows, not for other window types.
		/// </summary>
		public void Refresh()
		{
			System.Collections.Generic.Dictionary<string, string> props = Util.GetNewDictionary();
			props["HWND"] = m_hwnd.ToString();
			Util.ExecuteCommand(this.m_client.m_client, "RefreshWindow", props);
		}

		/// <summary>
		/// Gives keyboard focus to the Client window.
		/// </summary>
		public void SetFocus()
		{
			System.Collections.Generic.Dictionary<string, string> props = Util.GetNewDictionary();
			props["HWND"] = m_hwnd.ToString();
			Util.ExecuteCommand(this.m_client.m_client, "SetFocus", props);
		}

		/// <summary>
		/// Closes the Client window.
		/// </summary>
		public void Close()
		{
			Close(true);
		}

		/// <summary>
		/// Closes the Client window.
		/// </summary>
		/// <param name="allowPrompt">Determines whether to prompt to close the Client window.</param>
		/// <remarks>
		/// If allowPrompt is true, the Client window may fail to close
		/// if there are unsaved changes or operations in progress.
		/// </remarks>
		public void Close(bool allowPrompt)
		{
			System.Collections.Generic.Dictionary<string, string> props = Util.GetNewDictionary();
			props["HWND"] = m_hwnd.ToString();
			props["AllowPrompt"] = allowPrompt ? "1" : "0";
			Util.ExecuteCommand(this.m_client.m_client, "CloseWindow", props);
		}

		/// <summary>
		/// Launches WinScan with options designed for storing documents or pages from within the Client.
		/// </summary>
		/// <param name="options">Options to use when launching scanning</param>
		/// <remarks>
		/// This method is similar to ClientManager.LaunchScanning, except that it
		/// supports additional options like inserting pages before/after the currently viewed page.
		/// </remarks>
		public void LaunchScanningFromClient(ScanOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}
			System.Collections.Generic.Dictionary<string, string> props = Util.GetNewDictionary();
			props["HWND"] = m_hwnd.ToString();
			// EntryID is only sent for positive ids, so the client picks the entry otherwise.
			if (options.EntryId > 0)
			{
				props["EntryID"] = options.EntryId.ToString();
			}
			// Passed unchanged, including -2 (ask), unlike LaunchScanning.
			props["InsertAt"] = options.InsertPagesAt.ToString(System.Globalization.CultureInfo.InvariantCulture);
			if (options.ScanMode == ScanMode.Basic)
			{
				props["ScanMode"] = ("Basic");
			}
			else
			{
				props["ScanMode"] = ("Standard");
			}
			props["CloseAfterStoring"] = options.CloseAfterStoring ? "1" : "0";

			Util.ExecuteCommand(this.m_client.m_client, "ShowScanWindow", props);
		}

		/// <summary>
		/// Closes scanning by opened by this Client window, if any.
		/// </summary>
		/// <remarks>
		/// If there is more than one instance of a scanning window opened by this Client window,
		/// this method will close all of them.
		/// </remarks>
		public void CloseScanning()
		{
			System.Collections.Generic.Dictionary<string, string> props = Util.GetNewDictionary();
			props["HWND"] = m_hwnd.ToString();
			Util.ExecuteCommand(this.m_client.m_client, "KillScanning", props);
		}

		/// <summary>
		/// Sends a message to the Client window.
		/// </summary>
		/// <param name="nCommand">The command ID of the Windows message to be sent.</param>
		/// <param name="wParam">Parameter for Windows message.</param>
		/// <param name="lParam">Parameter for Windows message.</param>
		/// <returns/>
		/// <remarks>
		/// This method is for more advanced scripting. It is not necessary for basic scripting.
		/// </remarks>
		public IntPtr SendMessage(int nCommand, IntPtr wParam, IntPtr lParam)
		{
			return NativeMethods.SendMessage(m_hwnd, (UInt32)nCommand, wParam, lParam);
		}

		internal void Print(int entryid, PrintOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}
			System.Collections.Generic.Dictionary<string, string> props = Util.GetNewDictionary();
			props["HWND"] = m_hwnd.ToString();
			if (entryid > 0)
			{
				props["ID"] = entryid.ToString();
			}
			if (!string.IsNullOrEmpty(options.PrinterName))
			{
				props["PrinterName"] = options.PrinterName;
			}
			// Pages are only sent when at least one range is set. Otherwise the whole document is
			// printed.
			if (options.PageNumbers != null && options.PageNumbers.RangeCount != 0)
			{
				props["Pages"] = options.PageNumbers.ToString();
			}
			// PrintType.All sends no Type, so the client default applies.
			if (options.DocumentPart != PrintType.All)
			{
				if (options.DocumentPart == PrintType.Edoc)
				{
					props["Type"] = "edoc";
				}
				else if (options.DocumentPart == PrintType.Images)
				{
					props["Type"] = "images";
				}
				else if (options.DocumentPart == PrintType.ImagesAndText)
				{
					props["Type"] = "imageandtext";
				}
			}
			props["NoPrompt"] = options.DoNotPrompt ? "1" : "0";

			props["IncludeRedactions"] = options.IncludeRedactions ? "1" : "0";
			props["SecureRedactions"] = options.BlackoutRedactions ? "1" : "0";
			props["IncludeStickyNotes"] = options.IncludeStickyNotes ? "1" : "0";
			props["IncludeOtherAnnotations"] = options.IncludeOtherAnnotations ? "1" : "0";
			props["IncludeSearchHits"] = options.ApplySearchHighlights ? "1" : "0";

			Util.ExecuteCommand(this.m_client.m_client, "Print", props);
		}

		internal void Update()
		{
			if (m_lastupdated != 0)
			{
				// Window info is cached for 10,000,000 ticks, which is 1 second.
				if (DateTime.Now.Ticks - m_lastupdated < 10 * 1000 * 1000)
					return;
			}

			// Cleared first, so a failed query leaves no data and m_lastupdated unchanged, and the
			// next call queries again.
			m_props = null;

			Dictionary<string, string> props = Util.GetNewDictionary();
			props["HWND"] = m_hwnd.ToString(); 
			List<Dictionary<string, string>> result = Util.ExecuteCommand(this.m_client.m_client, "GetWindowInfo", props);

			if (result.Count == 1)
			{
				m_props = result[0];
				m_lastupdated = DateTime.Now.Ticks;
			}
		}
		
	}
}
