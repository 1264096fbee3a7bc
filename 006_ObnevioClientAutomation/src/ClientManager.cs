using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Globalization;
using System.Threading;

namespace Obnevio.ClientAutomation
{
	/// <summary>
	/// An object used to manage all Client instances on the local computer
	/// </summary>
	public class ClientManager : MarshalByRefObject, IDisposable
	{
		List<ClientInstance> m_clients;
		/// <summary>
		/// Temporary connection-string files that could not be deleted after scanning. Dispose
		/// tries to delete them again.
		/// </summary>
		List<string> listTempFiles = new List<string>();

		/// <summary>
		/// Static and shared by every ClientManager, so one manager can close clients that another
		/// launched. Every access is locked.
		/// </summary>
		static List<int> myClientPIDs = new List<int>();
		internal static bool IsMyClientPID(int pid)
		{
			lock (myClientPIDs)
			{
				return myClientPIDs.Contains(pid);
			}
		}
		internal static void RemoveClientPID(int pid)
		{
			lock (myClientPIDs)
			{
				myClientPIDs.Remove(pid);
			}
		}

		/// <summary>
		/// Releases all resources used by the ClientManager object (COM references).
		/// </summary>
		/// <remarks>
		/// This method must be called when no other calls to this object may be issued.
		/// All ClientInstance, ClientWindow, RepositoryConnection , EntryInfo, ScanInstance, etc. objects
		/// accessed through this ClientManager object will not be valid after calling Dispose.
		/// </remarks>
		public void Dispose()
		{
			// Cached instances are disposed, which closes only the clients this library launched.
			if (m_clients != null)
			{
				foreach (ClientInstance client in m_clients)
				{
					client.Dispose();
				}
				m_clients = null;
			}

			foreach (string file in listTempFiles)
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Refreshes the list of Client instances.
		/// </summary>
		/// <remarks>
		/// Call this method before calling GetAllClientInstances, LogIn, IsClientOpen, or GetAllSelectedEntries again if there is
		/// a chance that any of the Client instances on the local computer have been closed since the
		/// ClientManager object was created.
		/// </remarks>
		public void Refresh()
		{
			// Refresh goes through Dispose, so it also closes any clients launched by this library
			// and retries deleting temp files.
			Dispose();
			m_clients = GetAllClientInstancesInternal(0);
		}

		/// <summary>
		/// Checks if the any of the Client instances are visible.
		/// </summary>
		/// <returns>True if there is at least one Client instance on the local computer and the Client is visible, false otherwise.</returns>
		public bool IsClientOpen()
		{
			foreach (ClientInstance client in GetClientInstancesCached())
			{
				if (client.IsVisible())
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Gets a free Client window in the default Client, or launches a new instance of the Client on the local machine.
		/// </summary>
		/// <param name="options">Options for logging in and/or launching the new Client instance.</param>
		/// <param name="mainWindow">An out parameter of the logged in main window</param>
		/// <returns>A ClientInstance object that can be passed to other methods such as GetAllClientWindows.</returns>
		/// <remarks>
		/// Use this method to ensure that the Client is started and logged in to a repository. Set the HiddenWindow property
		/// of the LaunchOptions object to true to run the Client hidden.
		/// Alternatively, you can launch a batch separately on the local computer and the Client will start up.
		/// </remarks>
		public ClientInstance LogIn(LaunchOptions options, out MainWindow mainWindow)
		{
			mainWindow = null;
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}

			string UserName = options.UserName;
			if (string.IsNullOrEmpty(UserName))
			{
				UserName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
			}

			//Find any free windows and place them in the list
			List<Tuple<DateTime, MainWindow>> listWindows= new List<Tuple<DateTime, MainWindow>>();
			foreach (ClientInstance client in GetClientInstancesCached())
			{
                if (client.IsVisible())
				{
					// An existing window is only reused when no folder needs to become the root.
					// Making a folder root requires a fresh launch.
					if ((options.InitialFolderId <= 1) || (options.MakeFolderRoot == false))
					{
						// This cast relies on RepositoryConnections returning the List built in
						// InitRepositories.
						var repositories = (List<RepositoryConnection>)client.RepositoryConnections;
						foreach (var repository in repositories)
						{
							// Repository and user are compared case-insensitively. A null
							// RepositoryName in options throws here.
							if (repository.RepositoryName.ToLower() == options.RepositoryName.ToLower() && 
                                repository.UserName.ToLower() == UserName.ToLower())
							{
								foreach (var win in client.GetAllClientWindows())
								{
									if (win.GetWindowType() == ClientWindowType.Main)
									{
										mainWindow = (MainWindow)win;
                                        if (options.InitialFolderId > 1 && mainWindow.GetCurrentFolderId() != options.InitialFolderId)
                                        {
                                            mainWindow.SetCurrentFolder(options.InitialFolderId);
                                        }

										// Reusing a window that is already logged in returns the
										// ClientInstance that owns it, and mainWindow is set for the caller.
										return client;
									}
								}
							}

						}
                        // There is a bug that makes client.GetAllClientWindows() throw an exception on a client that is visible but not logged in
                        // if there are no repository connections then find the first main window
                        // and add it to listWindows
                        var CATVersion =  client.CATVersion();
                        // Only clients reporting CAT 1.1 or later are offered a login in a
                        // visible, logged-out window, because GetAllClientWindows is unreliable on
                        // older ones.
                        if (repositories.Count == 0 && client.IsLoggedIn() == false && CATVersion >= 1.1)
                        {
                            var windows = (List<ClientWindow>)client.GetAllClientWindows();
                            if (windows.Count == 1)
                            {
                                if (windows[0].GetWindowType() == ClientWindowType.Main)
                                {
                                    var startTime = DateTime.MinValue;
                                    try
                                    {
                                        // The start time is only used for sorting. If the process
                                        // cannot be read, MinValue puts it first.
                                        startTime = Process.GetProcessById(client.ProcessID).StartTime;
                                    }
                                    catch (Exception){}
                                    listWindows.Add(new Tuple<DateTime, MainWindow>(startTime, (MainWindow)windows[0]));}
                            }
                        }						
					}
				}
			}
            // if there are free windows then sorted them by StartTime and add to end of list
            listWindows.Sort(delegate(Tuple<DateTime, MainWindow>  window1, Tuple<DateTime, MainWindow>  window2)
            {
                // Oldest process first, so the earliest started idle client is tried first.
                return window1.Item1.CompareTo(window2.Item1);
            });

			//try to log into each of the sorted windows.
			foreach (var listWindow in listWindows)
			{
				try
				{
					// A failed or throwing login attempt moves on to the next candidate window.
					if (listWindow.Item2.LogIn(options))
					{
						mainWindow = listWindow.Item2;
                        if (options.InitialFolderId > 1 && mainWindow.GetCurrentFolderId() != options.InitialFolderId)
                        {
                            mainWindow.SetCurrentFolder(options.InitialFolderId);
                        }
						// This line returns the ClientInstance that owns the window.
						return listWindow.Item2.m_client;
					}
				}
				catch (Exception)
				{
				}

			}

			//If we did not find any windows, or the select windows failed to log in, then launch the client and log in
			var launchedClient = LaunchClient(options);

			bool throwException = false;
			//find the single main window
			try
			{
				foreach (var win in launchedClient.GetAllClientWindows())
				{
					if (win.GetWindowType() == ClientWindowType.Main)
					{
						mainWindow = (MainWindow)win;
                        return launchedClient;
					}
				}
				// Reached only when the launched client has no main window. It is then disposed,
				// which closes it, and null is returned.
				throwException = true;
			}
			finally
			{
				if (throwException)
				{
					launchedClient.Dispose();
				}
			}
			
			return null;

		}

		/// <summary>
		/// Gets an <see cref="IList">IList</see> of all Client instances on the local computer
		/// </summary>
		/// <returns>A list of all Client instances on the local computer</returns>
		public IList<ClientInstance> GetAllClientInstances()
		{
			//GetAllClientInstancesInternal(0) will not return previously launched clients that have been closed
			return GetAllClientInstancesInternal(0);
		}

		List<ClientInstance> GetClientInstancesCached()
		{
			//Initialize m_clients if necessary.
			//When calling GetAllSelectedEntries or IsClientOpen previously launched clients will be returned even if closed
			if (m_clients == null)
			{
				m_clients = GetAllClientInstancesInternal(0);
			}

			return m_clients;
		}

		/// <summary>
		/// Gets a list of all entries that are selected in all Client instances.
		/// </summary>
		/// <returns>A list of integers of the selected entries.</returns>
		/// <remarks>
		/// At times, an entry ID may be in the list twice if something other than the main
		/// browse window has the selection. For example, in Windows Explorer, Obnevio documents
		/// and folders are shown twice, first as files/folders and then as .lsel shortcuts. Selecting an .lsel
		/// shortcut may result in that entry ID being returned twice.
		/// </remarks>
		public IList<int> GetAllSelectedEntries()
		{
			List<int> ids = new List<int>();
			foreach (ClientInstance client in GetClientInstancesCached())
			{
				foreach (ClientWindow window in client.GetAllClientWindows())
				{
					if (window.GetWindowType() == ClientWindowType.Main)
					{
						MainWindow mainWindow = (MainWindow)window;
						ids.AddRange(mainWindow.GetSelectedEntries());
					}
				}
			}
			return ids;
		}


		/// <summary>
		/// Gets a list of all document opened in all Client instances.
		/// </summary>
		/// <returns>A list of integers of the opened documents.</returns>
		public IList<int> GetAllOpenDocuments()
		{
			List<int> ids = new List<int>();
			foreach (ClientInstance client in GetClientInstancesCached())
			{
				foreach (ClientWindow window in client.GetAllClientWindows())
				{
					if (window.GetWindowType() == ClientWindowType.DocumentViewer)
					{
						DocumentViewer docWindow = (DocumentViewer)window;
						ids.Add(docWindow.GetDocumentId());
					}
				}
			}
			return ids;
		}

		/// <summary>
		/// Gets an IEnumerable of all client windows belong the given types from all client instances.
		/// </summary>
		/// <param name="windowType">ClientWindowType of the window to return.</param>
		/// <returns/>         
		public IEnumerable<ClientWindow> GetAllClientWindows(ClientWindowType windowType)
		{
			var windows = new List<ClientWindow>();
			foreach (ClientInstance client in GetClientInstancesCached())
			{
				foreach (ClientWindow window in client.GetAllClientWindows())
				{
					if ((windowType == ClientWindowType.Unknown) || window.GetWindowType() == windowType)
					{
						windows.Add(window);
					}
				}
			}
			return windows;
		}

		/// <summary>
		/// Gets the foreground window, if it is a Obnevio Client window.
		/// </summary>
		/// <returns>The ClientInstance object of the foreground window.</returns>
		/// <remarks>
		/// This method is used to easily get the Client window in focus when a macro is launched.
		/// </remarks>
		public ClientWindow GetForegroundWindow()
		{
			IntPtr foregroundHwnd = NativeMethods.GetForegroundWindow();
			foreach (ClientInstance client in GetClientInstancesCached())
			{
				foreach (ClientWindow window in client.GetAllClientWindows())
				{
					if (window.Hwnd == foregroundHwnd)
						return window;
				}
			}

			return null;
		}

		/// <summary>
		/// Gets an IEnumerable of all RepositoryConnections on the local machine
		/// </summary>
		public IEnumerable<RepositoryConnection> GetAllRepositoryConnections()
		{
			List<RepositoryConnection> allRepositories = new List<RepositoryConnection>();
			foreach (var client in GetClientInstancesCached())
			{
				allRepositories.AddRange(client.RepositoryConnections);
			}
			return allRepositories;
		}

		internal List<ClientInstance> GetAllClientInstancesInternal(int targetPID)
		{
			IBindCtx bindCtx;
			NativeMethods.CreateBindCtx(0, out bindCtx);

			IRunningObjectTable rot;
			bindCtx.GetRunningObjectTable(out rot);

			IEnumMoniker monikerEnumerator;
			rot.EnumRunning(out monikerEnumerator);

			// Monikers are fetched from the running object table in batches of 32 until a batch
			// comes back empty.
			IMoniker[] monikers = new IMoniker[32];

			// Unmanaged 4-byte slot where the enumerator writes the count it fetched.
			IntPtr fetchedCountPtr = Marshal.AllocHGlobal(4);

			GuidAttribute guidAttr = (GuidAttribute)Attribute.GetCustomAttribute(typeof(Interop.ILFClientAutomation), typeof(GuidAttribute));
			// Client objects register as "clsid:<interface guid>:!<pid>". The text after this
			// prefix is the process id, compared in lower case.
			string idString = "clsid:" + guidAttr.Value.ToLowerInvariant() + ":!";

			List<ClientInstance> clients = new List<ClientInstance>();

			while (true)
			{
				// The count is reset before each call so a call that fails to write it ends the
				// loop.
				Marshal.StructureToPtr(0, fetchedCountPtr, false);
				monikerEnumerator.Next(32, monikers, fetchedCountPtr);

				int fetched = (int)Marshal.PtrToStructure(fetchedCountPtr, typeof(int));
				if (fetched == 0)
					break;

				for (int i = 0; i < fetched; ++i)
				{
					try
					{
						IMoniker moniker = monikers[i];

						string displayName = "";

						moniker.GetDisplayName(bindCtx, null, out displayName);
						displayName = displayName.ToLowerInvariant();

						if (!displayName.Contains(idString))
							continue;

						string pid = displayName.Substring(idString.Length);
						int actualPID = 0;
						if (pid.Length > 0)
						{
							// A non-numeric suffix throws FormatException, which is not caught
							// here and ends the whole enumeration.
							actualPID = int.Parse(pid);

							if (targetPID == 0 || targetPID == actualPID)
							{
								Object obj = null;

								rot.GetObject(moniker, out obj);

								if (obj != null)
								{
									try
									{
										ClientInstance client = new ClientInstance((Interop.ILFClientAutomation)obj, actualPID);
										clients.Add(client);

										// With a target PID only the first match is needed, but
										// this break leaves just the inner batch loop.
										if (targetPID != 0)
											break;
									}
									catch (Exception)
									{
									}
								}
							}
						}
					}
					catch (UnauthorizedAccessException)
					{
					}
				}

			}

			Marshal.FreeHGlobal(fetchedCountPtr);

			return clients;
		}

		/// <summary>
		/// Launches the Obnevio Windows Client
		/// </summary>
		/// <returns>A ClientInstance object representing the new instance of the Client.</returns>
		/// <remarks>
		/// Use this method to launch the Client if you don't want it to automatically login. Call methods on the ClientWindow 
		/// object, or its derived classes (such as MainWindow) to log in.
		/// </remarks>
		public ClientInstance LaunchClient()
		{
			return LaunchClient(null);
		}

		/// <summary>
		/// Launches the Obnevio Windows Client using the settings contained in the options parameter.
		/// </summary>
		/// <returns>A ClientInstance object representing the new instance of the Client.</returns>
		public ClientInstance LaunchClient(LaunchOptions options)
		{
			string installPath = null;
			using (RegistryKey softwareRoot = Util.GetSoftwareRoot(false))
			using (RegistryKey clientKey = softwareRoot.OpenSubKey(@"Obnevio\Client", false))
			{
				if (clientKey != null)
				{
					string currentVersion = clientKey.GetValue("CurrentVersion") as string;
					if (!string.IsNullOrEmpty(currentVersion))
					{
						using (RegistryKey versionKey = clientKey.OpenSubKey(currentVersion))
						{
							if (versionKey != null)
							{
								installPath = versionKey.GetValue("InstallPath") as string;
							}
						}
					}
				}
			}

			if (string.IsNullOrEmpty(installPath))
			{
				// Falls back to the default 32-bit Program Files location when the registry holds
				// no install path.
				installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Obnevio\Client");
				if (!Directory.Exists(installPath))
				{
					throw new Exception("Cannot locate the Obnevio Windows Client executable \"LF.exe\".");
				}
			}

			string exePath = Path.Combine(installPath, "LF.exe");

			StringBuilder sbCommandLine = new StringBuilder();
			sbCommandLine.Append(" -k");
			// The activation key is always passed, even with no options.
			sbCommandLine.Append(Util.GetActivationKey());

			if (options != null)
			{
				if (!string.IsNullOrEmpty(options.ServerName))
				{
					sbCommandLine.Append(" \"-c");
					sbCommandLine.Append(Util.EscapeCommandLine(options.ServerName));
					sbCommandLine.Append('"');
				}

				if (!string.IsNullOrEmpty(options.RepositoryName))
				{
					sbCommandLine.Append(" \"-l");
					sbCommandLine.Append(Util.EscapeCommandLine(options.RepositoryName));
					sbCommandLine.Append('"');
				}

				if (string.IsNullOrEmpty(options.UserName))
				{
					// With no user name, -w is passed instead of -n. The password is only sent
					// together with a user name.
					sbCommandLine.Append(" -w");
				}
				else
				{
					sbCommandLine.Append(" \"-n");
					sbCommandLine.Append(Util.EscapeCommandLine(options.UserName));
					sbCommandLine.Append('"');

					if (!string.IsNullOrEmpty(options.Password))
					{
						sbCommandLine.Append(" \"-p");
						sbCommandLine.Append(Util.EscapeCommandLine(options.Password));
						sbCommandLine.Append('"');
					}
				}

				if (!options.ShowSplashScreen)
					sbCommandLine.Append(" -a");

				if (options.HiddenWindow)
					sbCommandLine.Append(" -dde");

				// Any positive folder id is passed at launch. Only ids greater than 1 get a folder
				// change on a reused window.
				if (options.InitialFolderId > 0)
				{
					sbCommandLine.Append(" -e");
					sbCommandLine.Append(options.InitialFolderId.ToString());

					if (options.MakeFolderRoot)
						sbCommandLine.Append(" -r");
				}

				if (options.Position != null)
				{
					sbCommandLine.Append(" -o");
					sbCommandLine.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}",
						options.Position.Left, options.Position.Top, options.Position.Right, options.Position.Bottom, (options.Position.IsMaximized ? "1" : "0"));
				}
			}

			Process process = Process.Start(new ProcessStartInfo
			{
				FileName = exePath,
				Arguments = sbCommandLine.ToString(),
				WorkingDirectory = installPath
			});

			if (process == null)
				throw new Exception("Error launching client");

			int pid = process.Id;

			lock (myClientPIDs)
			{
				// The PID is recorded before waiting so that Dispose closes this client even if
				// startup times out.
				myClientPIDs.Add(pid);
			}

			long time = DateTime.Now.Ticks;
			int tries = 0;
			bool instanceFound = false;
			// Ticks are 100 ns, so 10 * 60 * 1000 * 1000 is 600,000,000 ticks, which is 60
			// seconds.
			while (DateTime.Now.Ticks - time < 10 * 60 * 1000 * 1000)
			{
				int iObjectManaged = 0;
				List<ClientInstance> possibleClients = GetAllClientInstancesInternal(pid);
				try
				{
					if (possibleClients != null && possibleClients.Count >= 1)
					{
						instanceFound = true;
						iObjectManaged = 1;
						// When a repository was requested, the wait continues until the client
						// reports a login, not just until it appears.
						if (options == null || string.IsNullOrEmpty(options.RepositoryName) || possibleClients[0].IsLoggedIn())
						{
							iObjectManaged = 1;

							if (this.m_clients == null)
								this.m_clients = new List<ClientInstance>();

							// The cache gets its own wrapper on the same COM object, and the
							// returned instance is kept out of the dispose loop below.
							this.m_clients.Add(new ClientInstance(possibleClients[0].m_client, pid));
							return possibleClients[0];
						}
					}
				}
				finally
				{
					// Starts at 1 once an instance is found, so the first instance is never
					// disposed here and only the extras are. These extras close the client.
					for (; iObjectManaged < possibleClients.Count; ++iObjectManaged)
					{
						possibleClients[iObjectManaged].Dispose();
					}
				}

				// The backoff grows linearly: 0, 10, 20, 30 ms and so on.
				Thread.Sleep(tries++ * 10);
			}

			if (instanceFound)
			{
				throw new Exception("Timeout waiting for client to log in");
			}
			else
			{
				throw new Exception("Timeout waiting for client startup");
			}
		}

		/// <summary>
		/// Launches WinScan with options designed for storing documents or pages into Obnevio.
		/// </summary>
		/// <param name="options">Options to use when launching scanning</param>
		public void LaunchScanning(ScanOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}

			string installPath;
			using (RegistryKey softwareRoot = Util.GetSoftwareRoot(false))
			using (RegistryKey key = softwareRoot.OpenSubKey(@"Obnevio\Obnevio Scanning 8", false))
			{
				if (key == null)
				{
					throw new Exception("Error reading Obnevio scanning version.");
				}
				string version = key.GetValue("CurrentVersion") as string;
				if (version == null)
				{
					throw new Exception("Error reading Obnevio scanning version.");
				}
				using (RegistryKey versionKey = key.OpenSubKey(version))
				{
					if (versionKey == null)
					{
						throw new Exception("Error reading Obnevio scanning version. Registry key \"" + version + "\" not found");
					}
					installPath = versionKey.GetValue("InstallPath") as string;
				}
			}

			string exePath = Path.Combine(installPath, "LFScan.exe");

			if (!File.Exists(exePath))
			{
				throw new Exception("Could not find LFScan.exe");
			}

			StringBuilder sbCommandLine = new StringBuilder();
			if (options.ScanMode == ScanMode.Basic)
			{
				sbCommandLine.Append(" -b");
			}
			else
			{
				sbCommandLine.Append(" -c");
			}

			if (options.IsDocument)
			{
				sbCommandLine.AppendFormat(CultureInfo.InvariantCulture, " -d -{0}", options.EntryId);

				int insertPagesAt = options.InsertPagesAt;
				if (insertPagesAt == -2)
				{
					// -2 is only valid through LaunchScanningFromClient, which passes InsertAt
					// unchanged.
					throw new ArgumentOutOfRangeException("options.InsertPagesAt", "Insert.Ask can only be used when launching through LaunchScanningFromClient");
				}
				
				// Every other negative value is normalized to -1 before it is passed as " -p --1".
				if (insertPagesAt < 0)
				{
					insertPagesAt = -1;
				}
				sbCommandLine.AppendFormat(CultureInfo.InvariantCulture, " -p -{0}", insertPagesAt);
			}
			else
			{
				sbCommandLine.AppendFormat(CultureInfo.InvariantCulture, " -{0}", options.EntryId);
			}

			string language = null;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obnevio\Client8\Profile\Options"))
			{
				if (key != null)
				{
					language = key.GetValue("LanguageISO") as string;
				}
			}

			if (language == null)
			{
				language = "en";
			}

			sbCommandLine.Append(" -ci ");
			sbCommandLine.Append(Util.EscapeCommandLine(language));

			// Arabic also gets right-to-left layout.
			if (language == "ar")
			{
				sbCommandLine.Append(" -rtl");
			}

			if (options.CloseAfterStoring)
			{
				sbCommandLine.Append(" -close");
			}

			if (options.IsSecureConnection)
			{
				sbCommandLine.Append(" -ssl");
			}

			sbCommandLine.Append(" -login");

			string tempConnStringPath = "";
			if (!string.IsNullOrEmpty(options.ConnectionString))
			{
				sbCommandLine.Append(" -connstring \"");

				// The connection string goes in a temp file instead of on the command line,
				// written as UTF-16.
				tempConnStringPath = Path.GetTempPath() + "Obnevio_" + Guid.NewGuid().ToString() + ".tmp";
				sbCommandLine.Append(tempConnStringPath);
				sbCommandLine.Append("\"");

				StringBuilder connectionStringBuilder = new StringBuilder();
				connectionStringBuilder.Append(options.ConnectionString);

				using (StreamWriter writer = new StreamWriter(tempConnStringPath, false, Encoding.Unicode))
				{
					writer.Write(connectionStringBuilder.ToString());
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(options.RepositoryName))
				{
					sbCommandLine.Append(" -r \"");
					sbCommandLine.Append(Util.EscapeCommandLine(options.RepositoryName));
					sbCommandLine.Append('"');
				}

				if (!string.IsNullOrEmpty(options.ServerName))
				{
					sbCommandLine.Append(" -s \"");
					sbCommandLine.Append(Util.EscapeCommandLine(options.ServerName));
					sbCommandLine.Append('"');
				}

				if (!string.IsNullOrEmpty(options.UserName))
				{
					sbCommandLine.Append(" -u \"");
					sbCommandLine.Append(Util.EscapeCommandLine(options.UserName));
					sbCommandLine.Append('"');

					if (options.Password != null && options.Password.Length > 0)
					{
						sbCommandLine.Append(" -pw \"");
						sbCommandLine.Append(Util.EscapeCommandLine(options.Password));
						sbCommandLine.Append('"');
					}
				}
			}

			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.FileName = exePath;
			startInfo.Arguments = sbCommandLine.ToString();
			startInfo.WorkingDirectory = installPath;

			bool deleteTempFile = true;
			try
			{
				int exitCode;
				using (Process process = Process.Start(startInfo))
				{
					if (process == null)
					{
						throw new Exception("Error launching scanning");
					}
					if (!options.WaitForExit)
					{
						// Without waiting, the scanner still needs the file, so it is neither
						// deleted nor tracked.
						deleteTempFile = false;
						return;
					}
					process.WaitForExit();
					exitCode = process.ExitCode;
				}

				if (exitCode != 0)
				{
					Dictionary<int, string> errors = ClientAutomationErrors.GetErrors();
					string description = "";
					if (errors.ContainsKey(exitCode))
					{
						description = errors[exitCode];
					}

					throw new Exception("Scanning Error " + exitCode.ToString() + ". " + description);
				}
			}
			finally
			{
				if (deleteTempFile && !string.IsNullOrEmpty(tempConnStringPath))
				{
					try
					{
						File.Delete(tempConnStringPath);
					}
					catch (Exception)
					{
					}

					// A file that could not be deleted is kept so Dispose can retry.
					if (File.Exists(tempConnStringPath))
					{
						listTempFiles.Add(tempConnStringPath);
					}
				}
			}
		}

		/// <summary>
		/// Returns a ToolbarManager for the specified type of Client window.
		/// </summary>
		/// <param name="windowtype">The type of Client window.</param>
		/// <returns>A ToolbarManager object that can be used to add and remove custom toolbar buttons.</returns>
		/// <remarks>
		/// This method is for more advanced scripting. It is not necessary for basic scripting.
		/// </remarks>
		public ToolbarManager GetToolbarManager(ClientWindowType windowtype)
		{
			return new ToolbarManager(this, windowtype);
		}

	}
}
