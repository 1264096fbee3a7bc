using System;
using Obnevio.RepositoryAccess.Activity;
using Obnevio.RepositoryAccess.Discussions;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Sockets;
using System.Resources;

namespace Obnevio.RepositoryAccess
{
	#region Supporting classes
	/// <summary>
	/// Normal event arguments for logging in and out events.
	/// </summary>
	[Serializable]
	public class LogInEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the user name of the user who just logged in/out.
		/// </summary>
		public string UserName { get; private set; }

		/// <summary>
		/// Gets the repository the user just logged in/out with.
		/// </summary>
		public string Repository { get; private set; }

		/// <summary>
		/// Gets the server address of the repository this session object has just logged in/out.
		/// </summary>
		public string Server { get; private set; }

		/// <summary>
		/// Constructs a log-in event argument object for given user name, repository name and server address.
		/// </summary>
		/// <param name="userName">The user who logged in/out.</param>
		/// <param name="repoName">The repository this session object has just logged in/out with.</param>
		/// <param name="server">The server address of the repository.</param>
		public LogInEventArgs(string userName, string repoName, string server)
		{
			UserName = userName;
			Repository = repoName;
			Server = server;
		}
	}

	/// <summary>
	/// Normal event arguments for logging out events.
	/// </summary>
	[Serializable]
	public class LogOutEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the user name of the user who just logged out.
		/// </summary>
		public string UserName { get; private set; }

		/// <summary>
		/// Gets the repository the user just logged out from.
		/// </summary>
		public string Repository { get; private set; }

		/// <summary>
		/// Gets the server address of the repository this session object has just logged out from.
		/// </summary>
		public string Server { get; private set; }

		/// <summary>
		/// Constructs a log-out event argument object for given user name, repository name and server address.
		/// </summary>
		/// <param name="userName">The user who logged out.</param>
		/// <param name="repoName">The repository this session object has just logged.</param>
		/// <param name="server">The server address of the repository.</param>
		public LogOutEventArgs(string userName, string repoName, string server)
		{
			UserName = userName;
			Repository = repoName;
			Server = server;
		}
	}
	#endregion

}
