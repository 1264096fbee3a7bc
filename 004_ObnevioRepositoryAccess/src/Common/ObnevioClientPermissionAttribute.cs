using System;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Security.Cryptography;

namespace Obnevio.RepositoryAccess.Common
{
	/// <summary>
	/// Associates a security action with a custom security attribute.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Method,
		AllowMultiple = true, Inherited = false)]
	public sealed class ObnevioClientPermissionAttribute : CodeAccessSecurityAttribute
	{
		/// <summary>
		/// Gets or sets the Server Name to which this permission applies.
		/// </summary>
		public string Server
		{
			get { return serverName; }
			set { serverName = value; }
		}

		/// <summary>
		/// Gets or sets the Repository Name to which this permission applies.
		/// </summary>
		public string Repository
		{
			get { return repositoryName; }
			set { repositoryName = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="ObnevioRepositoryAccess"/> type of the security permission.
		/// </summary>
		public ObnevioRepositoryAccess Access
		{
			get { return access; }
			set { access = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether or not a custom security attribute has 
		/// full access to a particular resource.
		/// </summary>
		/// <value>
		///   <b>true</b> if full access is unrestricted; otherwise, <b>false</b>.
		/// </value>
		public bool IsUnrestricted
		{
			get { return unrestricted; }
			set { unrestricted = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObnevioClientPermissionAttribute"/> class
		/// using the specified <see cref="SecurityAction"/>.
		/// </summary>
		/// <param name="action">
		/// One of the <see cref="SecurityAction"/> values 
		/// representing one of the code access security actions.
		/// </param>
		/// <remarks>
		/// Once you set SecurityAction, it cannot be changed. The constructor ensures 
		/// that the supplied argument is a valid action value.
		/// </remarks>
		public ObnevioClientPermissionAttribute(SecurityAction action)
			: base(action)
		{
		}

		/// <summary>
		/// Returns a <see cref="ObnevioClientPermission"/> created according to 
		/// the declarations of this attribute.
		/// </summary>
		/// <returns>
		///   An <see cref="System.Security.IPermission"/> 
		///   representing the created <see cref="ObnevioClientPermission"/>.
		/// </returns>
		public override System.Security.IPermission CreatePermission()
		{
			// Unrestricted overrides Server, Repository and Access when building the permission.
			if (unrestricted)
			{
				return new ObnevioClientPermission(PermissionState.Unrestricted);
			}
			else
			{
				ObnevioClientPermission permission = new ObnevioClientPermission(PermissionState.None);
				// Without a server name the permission grants nothing.
				if (serverName != null)
				{
					// A missing repository name becomes the "*" wildcard, which covers every
					// repository on that server.
					permission.SetRepository(access, serverName, repositoryName == null ? "*" : repositoryName);
				}
				return permission;
			}
		}

		private string serverName;
		private string repositoryName;
		private ObnevioRepositoryAccess access;
		private bool unrestricted;
	}
}
