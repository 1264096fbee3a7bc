using System;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess.Admin
{
   /// <summary>
   /// Represents a user in a Obnevio repository.
   /// </summary>
   [Serializable]
   public struct ObnevioNamedUser
   {
      /// <summary>
      /// Gets or sets the name of this ObnevioNamedUser.
      /// </summary>
      public string Name { get; set; }

      /// <summary>
      /// Gets or sets the SecurityIdentifier of this Obnevio named user
      /// </summary>
      public SecurityIdentifier Sid { get; set; }

      /// <summary>
      /// Gets or sets whether this ObnevioNamedUser should be restricted
      /// to read-only access.
      /// </summary>
      public bool ReadOnly { get; set; }

      /// <summary>
      /// Gets or sets the name of the repository that this ObnevioNamedUser
      /// belongs to.
      /// </summary>
      public string RepositoryName { get; set; }

      /// <summary>
      /// Determines whether this user account is equal to another.
      /// </summary>
      /// <param name="obj">The object for comparison.</param>
      public override bool Equals(object obj)
      {
         if (!(obj is ObnevioNamedUser))
			   return false;
		   // Equality ignores Name: two users with the same Sid, repository and read-only flag are
		   // equal even with different names.
		   return this == (ObnevioNamedUser)obj;
      }

      /// <summary>
	   /// Gets a hash code representing this object.
	   /// </summary>
      public override int GetHashCode()
      {
         int hashCode = 0;

         if (this.Sid != null)
            hashCode = this.Sid.GetHashCode();
         // The shifts move each part to different bits, so a read-only flag does not just cancel
         // the low bit of the Sid hash; Name is left out to stay consistent with equality.
         hashCode ^= ReadOnly.GetHashCode() << 4;
         hashCode ^= (this.RepositoryName ?? "").GetHashCode() << 12;

         return hashCode;
      }

      /// <summary>
      /// Indicates whether the current ObnevioNamedUser object is equal to
      /// another ObnevioNamedUser object.
      /// </summary>
      /// <param name="other">A ObnevioNamedUser object to compare to this ObnevioNamedUser object.</param>
      public bool Equals(ObnevioNamedUser other)
      {
         return this == other;
      }

      /// <summary>
      /// Tests whether two specified objects are equal.
      /// </summary>
      /// <param name="lhs">The left-hand object.</param>
      /// <param name="rhs">The right-hand object.</param>
      public static bool operator ==(ObnevioNamedUser lhs, ObnevioNamedUser rhs)
      {
         // Sid is compared by value through the SecurityIdentifier operator, and two null Sids are
         // equal.
         return lhs.Sid == rhs.Sid &&
				    lhs.RepositoryName == rhs.RepositoryName &&
				    lhs.ReadOnly == rhs.ReadOnly;
      }

      /// <summary>
      /// Tests whether two specified objects are unequal.
      /// </summary>
      /// <param name="lhs">The left-hand object.</param>
      /// <param name="rhs">The right-hand object.</param>
      public static bool operator !=(ObnevioNamedUser lhs, ObnevioNamedUser rhs)
      {
         return !(lhs == rhs);
      }
   }
}
