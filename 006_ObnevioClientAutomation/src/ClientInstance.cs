using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Obnevio.ClientAutomation
{
	/// <summary>
	/// An instance of a Obnevio Client
	/// </summary>
	public class ClientInstance : MarshalByRefObject, IDisposable
	{
		/// <summary>
		/// COM proxy for the client's automation object. Dispose sets it to null, and the shown
		/// methods still use it after that.
		/// </summary>
		internal Interop.ILFClientAutomation m_client;
		int m_pid;
		List<RepositoryConnection> m_repositories;
		bool m_initialized;
		bool m_visible;
		/// <summary>
		/// Defaults to 1, which is also used when the client does not report a CATVersion.
		/// </summary>
		double m_catVersion = 1;

		internal ClientInstance(Interop.ILFClientAutomation client, int nPID)
		{
			this.m_client = client;
			this.m_pid = nPID;
			// Queries the instance once at construction. If the reply is not exactly one record,
			// the later accessors query again.
			Init();
		}

		/// <summary>
		/// Gets the process id of the Client instance
		/// </summary>
		public int ProcessID
		{
			get
			{
				Init();
				return this.m_pid;
			}
		}

		/// <summary>
		/// Checks if the Client is visible
		/// </summary>
		/// <returns>Returns true if the Client is visible</returns>
		public bool IsVisible()
		{
			Init();
			return m_visible;
		}

		/// <summary>
		/// Gets the version of the CAT interface supported by the target Client instance
		/// </summary>
		/// <returns>A floating-point number, representing the version of the CAT interface.</returns>
		public double CATVersion()
		{
			Init();
			return m_catVersion;
		}

		/// <summary>
		/// Gets all repository connections in a Client instance
		/// </summary>
		public IEnumerable<RepositoryConnection> RepositoryConnections
		{
			get
			{
				InitRepositories();

				return m_repositories;
			}
		}

		/// <summary>
		/// Checks if the Client instance is logged into at least one repository
		/// </summary>
		/// <returns>Returns true if the Client instance is logged into at least one repository, false otherwise.</returns>
		public bool IsLoggedIn()
		{
			InitRepositories();

			return m_repositories.Count > 0;
		}

		/// <summary>
		/// Releases the Client instance, closing it if it was launched by this library.
		/// </summary>
		public void Dispose()
		{
			if (m_client == null)
				return;

			// wrap within try-catch block to handle scenario where the Client instance is already closed, or if there is a problem connecting to the application
			try
			{
				// Only clients that this library launched are closed. Clients that were already
				// running are only released.
				if (ClientManager.IsMyClientPID(m_pid))
				{
					// Any failure is swallowed because the process may already be gone or
					// unreachable.
					Util.ExecuteCommand(m_client, "AutoClose", null);
					ClientManager.RemoveClientPID(m_pid);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Cleared in finally so a second Dispose returns at once and never sends AutoClose
				// twice.
				m_client = null;
			}
		}

		/// <summary>
		/// Gets an <see cref="IEnumerable">IEnumerable</see> of all windows in a Client instance
		/// </summary>
		public IEnumerable<ClientWindow> GetAllClientWindows()
		{
			List<Dictionary<string, string>> props = Util.ExecuteCommand(m_client, "GetWindows", null);
			List<ClientWindow> windows = new List<ClientWindow>(props.Count);

			for (int i = 0, len = props.Count; i < len; ++i)
			{
				Dictionary<string, string> prop = props[i];

				ClientWindow win;
				// Only main and document windows are wrapped. Any other window type the client
				// reports is skipped.
				if (prop["WindowType"] == "Main")
					win = new MainWindow(this);
				else if (prop["WindowType"] == "Doc")
					win = new DocumentViewer(this);
				else
					continue;

				// HWND arrives as a decimal string. It is parsed as long so 64-bit handle values
				// fit in the IntPtr.
				win.m_hwnd = new IntPtr(long.Parse(prop["HWND"]));
				windows.Add(win);
			}

			return windows;
		}

		/// <summary>
		/// Closes the Client instance
		/// </summary>
		/// <param name="allowPrompt">Determines whether to prompt to close the Client instance.</param>
		/// <remarks>
		/// If allowPrompt is true, the Client instance may fail to close
		/// if there are unsaved changes or operations in progress.
		/// </remarks>
		public void Close(bool allowPrompt)
		{
			Dictionary<string, string> props = Util.GetNewDictionary();
			props["AllowPrompt"] = allowPrompt ? "1" : "0";

			Util.ExecuteCommand(m_client, "Close", props);
		}

		void Init()
		{
			if (m_initialized)
				return;

			Dictionary<string, string> requestProps = Util.GetActivationProps();
			List<Dictionary<string, string>> responseProps = Util.ExecuteCommand(m_client, "GetInstanceInfo", requestProps);
			// The cache is marked initialized only on a single-record reply. Anything else leaves
			// it open to a retry on the next call.
			if (responseProps.Count == 1)
			{
				Dictionary<string, string> responseProp = responseProps[0];
				m_pid = int.Parse(responseProp["PID"]);
				m_initialized = true;
				// Any value other than "0" counts as visible.
				m_visible = responseProp["IsVisible"] != "0";
				if (responseProp.ContainsKey("CATVersion"))
					m_catVersion = double.Parse(responseProp["CATVersion"], System.Globalization.CultureInfo.InvariantCulture);
				else
					m_catVersion = 1;
			}
		}

		void InitRepositories()
		{
			// The repository list is cached for the life of this object, so later logins or
			// logouts are not reflected in it.
			if (m_repositories != null)
				return;

			Dictionary<string, string> requestProps = Util.GetActivationProps();
			List<Dictionary<string, string>> responseProps = Util.ExecuteCommand(m_client, "GetRepositories", requestProps);
			m_repositories = new List<RepositoryConnection>(responseProps.Count);
			for (int i = 0, len = responseProps.Count; i < len; ++i)
			{
				Dictionary<string, string> responseProp = responseProps[i];
				RepositoryConnection repo = new RepositoryConnection(this, responseProp);
				m_repositories.Add(repo);
			}
		}

	}
}
