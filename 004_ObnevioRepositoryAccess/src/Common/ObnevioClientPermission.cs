/*
 * Describes access to repositories as a code access permission: each entry grants access flags for
 * a server and repository name, with "*" as a wildcard, or an unrestricted flag grants All.
 * Lookups go through GetRepositoryPermission, which returns the first entry covering a name, so
 * the insertion order kept by AddRepository and SetRepository decides which grant applies.
 * Intersect, Union and IsSubsetOf resolve the other side's access through GetRepositoryAccess.
 * ToXml and FromXml carry the entries as Repository elements with hexadecimal access.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Common
{
    [Serializable]
    public sealed class ObnevioClientPermission : CodeAccessPermission, IUnrestrictedPermission
    {
        /// <summary>
        /// One grant: access flags for a server and repository name, where "*" stands for any.
        /// </summary>
        sealed class RepositoryPermission
        {
            public string Repository { get; set; }
            public string Server { get; set; }
            public ObnevioRepositoryAccess Access { get; set; }

            /// <summary>
            /// A Server of "*" covers every pair and its Repository is not checked; otherwise the
            /// server must match exactly and the repository must match or be "*". Example:
            /// ("s1","*") covers ("s1","r2") but not ("s2","r2").
            /// </summary>
            public bool IsSupersetOf(string server, string repository)
            {
                if (this.Server == "*")
                    return true;
                if (this.Server == server)
                {
                    if (this.Repository == "*" || this.Repository == repository)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Order matters: a new entry is inserted before the first existing entry that covers it,
        /// so narrower grants are met before wider ones.
        /// </summary>
        List<RepositoryPermission> repositories;
        bool unrestricted;

		public ObnevioClientPermission()
            : this(PermissionState.None)
        {
        }

		public ObnevioClientPermission(PermissionState state)
        {
			this.repositories = new List<RepositoryPermission>();
			this.unrestricted = (state == PermissionState.Unrestricted);
        }

		/// <summary>
		/// An exact server and repository match gets the new access ORed in; otherwise a new entry
		/// is inserted. Example: with ("s","*",A) held, adding ("s","r",B) stops at the wildcard
		/// and inserts before it, so ("s","r") then resolves to B alone, not A|B.
		/// </summary>
		public void AddRepository(ObnevioRepositoryAccess access, string serverName, string repName)
		{
			int i = 0;
			for (; i<this.repositories.Count; i++)
			{
				if (this.repositories[i].Server == serverName && this.repositories[i].Repository == repName)
				{
					this.repositories[i].Access |= access;
					return;
				}
				if (this.repositories[i].IsSupersetOf(serverName, repName))
					break;
			}

			RepositoryPermission perm = new RepositoryPermission();
			perm.Server = serverName;
			perm.Repository = repName;
			perm.Access = access;
			this.repositories.Insert(i, perm);
		}

		/// <summary>
		/// Uses the same search and insertion as AddRepository, but an exact match has its access
		/// replaced rather than combined.
		/// </summary>
		public void SetRepository(ObnevioRepositoryAccess access, string serverName, string repName)
        {
            int i = 0;
            for (; i<this.repositories.Count; i++)
            {
                if (this.repositories[i].Server == serverName && this.repositories[i].Repository == repName)
                {
                    this.repositories[i].Access = access;
                    return;
                }
                if (this.repositories[i].IsSupersetOf(serverName, repName))
                    break;
            }

            RepositoryPermission perm = new RepositoryPermission();
            perm.Server = serverName;
			perm.Repository = repName;
            perm.Access = access;
            this.repositories.Insert(i, perm);
        }
		
		public override IPermission Copy()
        {
            ObnevioClientPermission result = new ObnevioClientPermission();
            // The assignment inside the condition copies the flag; entries are copied only when
            // restricted, each into a new RepositoryPermission, so later AddRepository calls on
            // either permission leave the other's access as it was.
            if (!(result.unrestricted = this.unrestricted))
                result.repositories.AddRange(this.repositories.ConvertAll(p => new RepositoryPermission { Server = p.Server, Repository = p.Repository, Access = p.Access }));
            return result;
        }

		public override IPermission Intersect(IPermission target)
        {
            // A null target counts as no permission, so the intersection is null.
            if (target == null)
                return null;
			ObnevioClientPermission lfTarget = target as ObnevioClientPermission;
			if (lfTarget == null)
			{
				throw new ArgumentException("The target argument is not a ObnevioClientPermission instance.");
			}
			ObnevioClientPermission result = new ObnevioClientPermission();
			// If only one side is unrestricted, that side has no entries, but GetRepositoryAccess
			// on it grants everything, so the result holds the other side's entries.
			if (this.unrestricted && lfTarget.unrestricted)
			{
				result.unrestricted = true;
				return result;
			}

			ObnevioClientPermission[] first = { this, lfTarget };
			ObnevioClientPermission[] second = { lfTarget, this };
			for (int iPair = 0; iPair != first.Length; ++iPair)
			{
				ObnevioClientPermission one = first[iPair];
				ObnevioClientPermission other = second[iPair];
                for (int j = 0; j < one.repositories.Count; j++)
                {
                    RepositoryPermission oneDir = one.repositories[j];
                    // Each entry of one side is cut down to what the other side grants for that
                    // same name. Example: this holding ("s","r",A|B) and a target holding
                    // ("s","*",A) yields ("s","r",A); in the second pass the target's wildcard
                    // entry meets None from this, since ("s","r") does not cover ("s","*"), and is
                    // dropped.
                    ObnevioRepositoryAccess isectAccess = oneDir.Access & other.GetRepositoryAccess(oneDir.Server, oneDir.Repository);
                    if (isectAccess == 0)
                        continue;
                    bool found = false;
                    for (int k = 0; k < result.repositories.Count; k++)
                    {
						if (result.repositories[k].Server == oneDir.Server && result.repositories[k].Repository == oneDir.Repository)
                        {
                            // A name met in both passes keeps only the access both passes agree
                            // on.
                            result.repositories[k].Access &= isectAccess;
							found = true;
							break;
                        }
                    }
					if (!found)
                    {
						result.AddRepository(isectAccess, oneDir.Server, oneDir.Repository);
                    }
				}
            }
			return result;
        }
		
		public override IPermission Union(IPermission other)
		{
			// A null other returns this same instance, not a copy.
			if (other == null)
				return this;
			ObnevioClientPermission lfOther = other as ObnevioClientPermission;
			if (lfOther == null)
			{
				throw new ArgumentException("The other argument is not a ObnevioClientPermission instance.");
			}
			ObnevioClientPermission result = new ObnevioClientPermission();
			// Either side being unrestricted makes the union unrestricted, with no entries.
			if (this.unrestricted || lfOther.unrestricted)
			{
				result.unrestricted = true;
				return result;
			}

			ObnevioClientPermission[] first = { this, lfOther };
			ObnevioClientPermission[] second = { lfOther, this };
			for (int iPair = 0; iPair != first.Length; ++iPair)
			{
				ObnevioClientPermission one = first[iPair];
				ObnevioClientPermission two = second[iPair];
				for (int i = 0; i < one.repositories.Count; i++)
				{
					RepositoryPermission oneDir = one.repositories[i];
					RepositoryPermission match = two.GetRepositoryPermission(oneDir.Server, oneDir.Repository);
					// add entry if not in both permissions, or if it gets something from one permission;
					// it keeps the access of the entry that covers it as well
					if (match == null || (match.Access & oneDir.Access) != oneDir.Access)
					{
						result.AddRepository(oneDir.Access | (match != null ? match.Access : 0), oneDir.Server, oneDir.Repository);
					}
					// add entry whether or not match contributed something
					if (match != null)
					{
						result.AddRepository(match.Access,match.Server,match.Repository);
					}
				}
			}
			return result;
		}
		
		public override bool IsSubsetOf(IPermission target)
        {
			int i;
			// Against no permission, this is a subset only when it is restricted and every entry
			// grants nothing.
			if (target == null)
			{
				if (this.unrestricted)
					return false;
				for (i = 0; i < this.repositories.Count; i++)
				{
					if (this.repositories[i].Access != 0)
						return false;
				}
				return true;
			}
			ObnevioClientPermission lfTarget = target as ObnevioClientPermission;
			if (lfTarget == null)
			{
				throw new ArgumentException("The target argument is not a ObnevioClientPermission instance.");
			}
			if (lfTarget.unrestricted)
				return true;
			if (this.unrestricted)
				return false;
            for (i = 0; i < this.repositories.Count; i++)
            {
				// Each entry must have all its flags granted by the target's first covering entry;
				// a name the target does not cover resolves to None, so any nonzero access there
				// fails.
				ObnevioRepositoryAccess targetAccess = lfTarget.GetRepositoryAccess(this.repositories[i].Server, this.repositories[i].Repository);
                if ((this.repositories[i].Access & targetAccess) != this.repositories[i].Access)
					return false;
            }
            return true;
        }
		

        public override void FromXml(SecurityElement elem)
        {
            // A parsed "false" falls through and entries are read as well; text other than true or
            // false makes bool.Parse throw.
            string unrestrictedAttr = elem.Attribute("Unrestricted");
            if (unrestrictedAttr != null)
            {
                this.unrestricted = bool.Parse(unrestrictedAttr);
                if (this.unrestricted)
                    return;
            }
            
            SecurityElement reposElem = elem.SearchForChildByTag("Repositories");
            // An empty Repositories element, as ToXml writes for no entries, has no Children list.
            if (reposElem.Children == null)
                return;
            foreach (SecurityElement child in reposElem.Children)
            {
                string server = child.Attribute("Server");
				string repository = child.Attribute("Repository");
				string accessStr = child.Attribute("Access");
				// Access is read back as the hexadecimal text ToXml writes. Entries go through
				// SetRepository, so they merge into entries this instance already holds, replacing
				// the access of exact matches.
				ObnevioRepositoryAccess access = (ObnevioRepositoryAccess)int.Parse(accessStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                this.SetRepository(access, server, repository);
            }
        }
		
		public override SecurityElement ToXml()
        {
            SecurityElement sec = new SecurityElement("IPermission");
            string className = typeof(ObnevioClientPermission).AssemblyQualifiedName;
            sec.AddAttribute("class", className);
            sec.AddAttribute("version", "1.0");

            // Unrestricted is written as an attribute only; otherwise every entry is written in
            // list order under one Repositories element.
            if (this.unrestricted)
            {
                sec.AddAttribute("Unrestricted", true.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                SecurityElement reposElem = new SecurityElement("Repositories");
                sec.AddChild(reposElem);
                foreach (RepositoryPermission perm in this.repositories)
                {
                    SecurityElement child = new SecurityElement("Repository");
                    child.AddAttribute("Server", perm.Server);
					child.AddAttribute("Repository", perm.Repository);
                    child.AddAttribute("Access", perm.Access.ToString("x"));
                    reposElem.AddChild(child);
                }
            }
                        
            return sec;
        }
		
		public bool IsUnrestricted()
        {
            return this.unrestricted;
        }

		RepositoryPermission GetRepositoryPermission(string serverName, string repName)
		{
			for (int i = 0; i < this.repositories.Count; ++i)
			{
				if (this.repositories[i].IsSupersetOf(serverName, repName))
					return this.repositories[i];
			}
			return null;
		}

		/// <summary>
		/// Unrestricted grants All for any name; otherwise the first covering entry decides, and a
		/// name with no covering entry gets None.
		/// </summary>
		ObnevioRepositoryAccess GetRepositoryAccess(string serverName, string repName)
		{
			if (this.unrestricted)
				return ObnevioRepositoryAccess.All;
			RepositoryPermission perm = GetRepositoryPermission(serverName, repName);
			if (perm != null)
				return perm.Access;
			return ObnevioRepositoryAccess.None;
		}
	}
}
