using System;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess.Admin
{
   /// <summary>
   /// Represents a named user of a Obnevio Server.
   /// </summary>
   [Serializable]
   public struct NamedUser
   {
      /// <summary>
      /// Gets or sets the name of this NamedUser.
      /// </summary>
      public string Name { get; set; }

      /// <summary>
      /// Gets or sets the SecurityIdentifier of this named user.
      /// </summary>
      public SecurityIdentifier Sid { get; set; }

      /// <summary>
      /// Gets or sets whether this NamedUser is restricted to read-only access.
      /// </summary>
      public bool ReadOnly { get; set; }
   }
}
