using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// An object representing the permissions a user has to perform a specific task on a field in a Obnevio
	/// repository.
	/// </summary>
	/// <seealso cref="FieldAccessRule"/>
	/// <seealso cref="FieldRights"/>
	public sealed class FieldSecurity : ObnevioObjectSecurity
	{
		/// <summary>
		/// Maps each right's bit value to its text name and a flag, in ascending bit order. Only
		/// the bit values listed here are known to the name-based parsing done through
		/// RightNameEntries.
		/// </summary>
		private static readonly RightNameEntry[] FieldRightNames = new[]
		{
			new RightNameEntry(1, "read", false),
			new RightNameEntry(2, "write-content", false),
			new RightNameEntry(4, "write-once", true),
			new RightNameEntry(8, "modify", true),
			new RightNameEntry(65536, "delete", true),
			new RightNameEntry(131072, "read-acl", false),
			new RightNameEntry(262144, "write-acl", false),
			new RightNameEntry(524288, "write-owner", true)
		};

		/// <summary>
		/// The position of each right here must match the position of its 3-character code in the
		/// template used by FieldRightsToString; reordering one without the other mislabels rights.
		/// </summary>
		private static readonly FieldRights[] FieldRightsOrder = new[]
		{
			FieldRights.Delete,
			FieldRights.ReadPermissions,
			FieldRights.ChangePermissions,
			FieldRights.TakeOwnership,
			FieldRights.Read,
			FieldRights.Write,
			FieldRights.SetValueOnce,
			FieldRights.ModifyDefinition
		};


		/// <summary>
		/// Initializes a new instance of the <see cref="FieldSecurity"/> class. This
		/// instance will use all default values.
		/// </summary>
		public FieldSecurity()
		{
		}

		/// <summary>
		/// Converts a <see cref="FieldRights"/> into a string that will display each right
		/// with a corresponding symbol in 8 spots of 3 characters each, in the order
		/// Delete, ReadPermissions, ChangePermissions, TakeOwnership,
		/// Read, Write, SetValueOnce, ModifyDefinition.
		/// </summary>
		/// <param name="rights">The <see cref="FieldRights"/> to convert into a string.</param>
		/// <returns>A string displaying the <see cref="FieldRights"/> rights in 8 3 character spots.</returns>
		public static string FieldRightsToString(FieldRights rights)
		{
			// The capacity is the length of the symbol template, eight 3-character codes each
			// followed by a separator, 32 in all; the result itself is 24 characters because
			// separators are never copied.
			var sb = new StringBuilder("Del|RAc|WAc|WOw|FRd|FWr|FWO|FMd|".Length);

			for (int index = 0; index < FieldRightsOrder.Length; ++index)
			{
				// A right counts as shown only when every bit of its flag value is set in rights,
				// so a flag made of several bits is shown only if all of them are present.
				if ((rights & FieldRightsOrder[index]) == FieldRightsOrder[index])
				{
					// Spot i starts at 4 * i in the template and takes 3 characters, skipping the
					// separator. Example: index 5 (Write) yields "FWr" from offset 20.
					sb.Append("Del|RAc|WAc|WOw|FRd|FWr|FWO|FMd|".Substring(4 * index, 3));
				}
				else
				{
					sb.Append("---");
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Gets the specific field rights this instance is operating on.
		/// </summary>
		/// <value>The effective rights with relation to the current user.</value>
		public FieldRights EffectiveRights
		{
			// Reinterprets the base mask as field rights without checking bits; bits outside the
			// named rights pass through unchanged.
			get { return (FieldRights)EffectiveRightsMask; }
		}

		/// <summary>
		/// Gets the <see cref="Type"/> of an access rights enumeration that is relevant to this object type.
		/// </summary>
		/// <value>The access right type.</value>
		public override Type AccessRightType
		{
			get { return typeof(FieldRights); }
		}

		internal override RightNameEntry[] RightNameEntries
		{
			get { return FieldRightNames; }
		}

		/// <summary>
		/// Creates an <see cref="FieldAccessRule" /> object with the specified values.
		/// </summary>
		/// <param name="builder">CommonAccessRuleBuilder with values.</param>
		/// <returns>A field access rule with the specified values.</returns>
		internal override CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder)
		{
			// The text form of the rights is turned into a mask by the base parser, which reads it
			// using the name table above.
			return new FieldAccessRule(builder.Account, (FieldRights)ParseMask(builder.Rights), builder.AccessType);
		}

		#region overrides
		/// <summary>
		/// Creates an <see cref="FieldAccessRule" /> object with the specified values.
		/// </summary>
		/// <param name="identityReference">The identity to which the access rule applies.</param>
		/// <param name="accessMask">Mask of field access rights. Today, only <see cref="FieldRights"/> is supported</param>
		/// <param name="isInherited">Unused, ignored.</param>
		/// <param name="inheritanceFlags">Unused, ignored.</param>
		/// <param name="propagationFlags">Unused, ignored.</param>
		/// <param name="type">Defines behavior of access rights; either allow or deny.</param>
		/// <returns>A field access rule with the specified values.</returns>
		public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask,
			bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags,
			AccessControlType type)
		{
			if (identityReference == null)
			{
				throw new ArgumentNullException("identityReference");
			}

			// Inheritance and propagation arguments are dropped; a field rule records only the
			// account, the rights and allow or deny.
			return new FieldAccessRule(identityReference, (FieldRights)accessMask, type);
		}

		/// <summary>
		/// Creates an <see cref="FieldAccessRule" /> object with the specified values.
		/// </summary>
		/// <param name="identityReference">The identity to which the access rule applies.
		/// Must be a <see cref="User"/>.</param>
		/// <param name="accessMask">Mask of field access rights. Today, only <see cref="FieldRights"/> is supported</param>
		/// <param name="isInherited">Unused, ignored.</param>
		/// <param name="inheritanceFlags">Unused, ignored.</param>
		/// <param name="propagationFlags">Unused, ignored.</param>
		/// <param name="type">Defines behavior of access rights; either allow or deny.</param>
		/// <returns>A field access rule with the specified values.</returns>
		public override AccessRule AccessRuleFactory(AccountReference identityReference, int accessMask,
			bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags,
			AccessControlType type)
		{
			if (identityReference == null)
			{
				throw new ArgumentNullException("identityReference");
			}

			return new FieldAccessRule(identityReference, (FieldRights)accessMask, type);
		}

		/// <summary>
		/// Gets the <see cref="Type"/> of an access rule that is relevant to this object type.
		/// </summary>
		/// <value>The access rule type.</value>
		public override Type AccessRuleType
		{
			get
			{
				return typeof(FieldAccessRule);
			}
		}

		/// <summary>
		/// Audit is not supported.
		/// </summary>
		/// <param name="identityReference">None.</param>
		/// <param name="accessMask">None.</param>
		/// <param name="isInherited">None.</param>
		/// <param name="inheritanceFlags">None.</param>
		/// <param name="propagationFlags">None.</param>
		/// <param name="flags">None.</param>
		/// <returns>None.</returns>
		public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask,
			bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags,
			AuditFlags flags)
		{
			// Audit rules are not offered for fields, so every audit entry point throws rather
			// than returning an empty rule.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the <see cref="Type"/> of an audit rule that is relevant to this object type.
		/// </summary>
		/// <value>None.</value>
		public override Type AuditRuleType
		{
			get
			{
				throw new NotSupportedException();
			}
		}
		#endregion

		/// <summary>
		/// Adds an access rule with the specified values.
		/// </summary>
		/// <param name="rule">The <see cref="FieldAccessRule"/> to add.</param>
		/// <exception cref="System.ArgumentNullException">The rule passed in was null.</exception>
		public void AddAccessRule(FieldAccessRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}
			base.AddAccessRule(rule);
		}

		/// <summary>
		/// Owner is not supported.
		/// </summary>
		/// <param name="targetType">none.</param>
		/// <returns>None.</returns>
		public IdentityReference GetOwner(Type targetType)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Removes access rules that match the specified access rule.
		/// </summary>
		/// <param name="rule">The access rule to match.</param>
		/// <returns><see langword="true"/> if an access rule matching the specified rule is found and removed,
		/// otherwise, <see langword="false"/>.</returns>
		public bool RemoveAccessRule(FieldAccessRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}

			return base.RemoveAccessRule(rule);
		}

		/// <summary>
		/// Removes all access rules that match the rights, account, and access type of the specified
		/// rule.
		/// </summary>
		/// <param name="rule">The <see cref="FieldAccessRule"/> to match rights, account, access type in all rules.</param>
		public void RemoveAccessRuleAll(FieldAccessRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}

			base.RemoveAccessRuleAll(rule);
		}

		/// <summary>
		/// Removes all access rules that match the rights, account and access type of the
		/// specified rule.
		/// </summary>
		/// <param name="rule">The <see cref="FieldAccessRule"/> to match rights, account and access type.</param>
		public void RemoveAccessRuleSpecific(FieldAccessRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}

			base.RemoveAccessRuleSpecific(rule);
		}

		/// <summary>
		/// Removes all access rules in the current access rule set that match the specified
		/// rule's account and access type, and then add the specified
		/// <see cref="FieldAccessRule"/>.
		/// </summary>
		/// <param name="rule">The <see cref="FieldAccessRule"/> to use to remove rights and match
		/// access type and account in all rules.</param>
		public void ResetAccessRule(FieldAccessRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}

			base.ResetAccessRule(rule);
		}

		/// <summary>
		/// Removes all access rules in the current access rule set that match the specified
		/// rule's account and access type, and then adds the specified field rule.
		/// </summary>
		/// <param name="rule">The <see cref="FieldAccessRule"/> to use to reset all rules.</param>
		public void SetAccessRule(FieldAccessRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}

			base.SetAccessRule(rule);
		}

		/// <summary>
		/// Owner is not supported
		/// </summary>
		/// <param name="identity">none.</param>
		public void SetOwner(AccountReference identity)
		{
			throw new NotSupportedException();
		}
	}
}
