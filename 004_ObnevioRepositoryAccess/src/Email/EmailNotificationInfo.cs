using System;
using System.Xml;

using System.Collections.Generic;
using System.Globalization;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Email
{
	/// <summary>
	/// Gets information associated with a notification.
	/// </summary>
	/// <remarks>
	/// <b>EmailNotificationInfo</b> is the base class for classes that describe
	/// email notifications for a repository. It defines an abstraction that is
	/// common to notification, which are called <i>server notification</i> and 
	/// <i>repository notifications</i>.
	/// </remarks>
	public abstract class EmailNotificationInfo
	{
		private Boolean enabled;
		private List<String> addresses = new List<string>();
		private Dictionary<String, String> options = new Dictionary<String, String>();
		/// <summary>
		/// Notification types below this value are repository notifications.
		/// </summary>
		private const int MinServerEmailNotificationType = 100;

		/// <summary>
		/// Gets the type of notification, represented by its underlying integer value.
		/// </summary>
		/// <value>Either a <see cref="RepositoryEmailNotificationType"/> or a <see cref="ServerEmailNotificationType"/>.</value>
		public Int32 NotificationType
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets the class of notification.
		/// </summary>
		public EmailNotificationClass Class
		{
			get
			{
				// Types below 100 are repository notifications, and 100 or more are server
				// notifications. Example: type 5 is Repository and type 120 is Server.
				if (NotificationType < MinServerEmailNotificationType)
					return EmailNotificationClass.Repository;
				return EmailNotificationClass.Server;
			}
		}

		/// <summary>
		/// Gets whether one or more properties of this object have been modified since the most recent
		/// invocation of <see cref="Refresh"/> or <see cref="Save"/>.
		/// </summary>
		public Boolean IsModified
		{
			get
			{
				// Any bit set in setProps means there are unsaved local changes.
				return setProps != EmailNotificationProperties.None;
			}
		}

		/// <summary>
		/// Gets or sets whether the notification is enabled.
		/// </summary>
		public Boolean IsEnabled
		{
			get
			{
				return enabled;
			}
			set
			{
				// Setting the same value does not mark the property as changed.
				if (value != enabled)
				{
					this.NoteModification(EmailNotificationProperties.Enabled);
					enabled = value;
				}
			}
		}

		/// <summary>
		/// Gets a set of extra parameters for this notification, if those
		/// parameters exist.
		/// </summary>
		/// <remarks>
		/// The extra options are generally string-to-string key/value
		/// relationships. (This is how they are stored in the Repository).
		/// See the ELFAPI for any extra options that might be used
		/// for a given notification type.
		/// </remarks>
		public IEnumerable<KeyValuePair<String, String>> Options
		{
			get
			{
				// Returns the live dictionary, so casting it back allows edits that are not
				// recorded as modifications.
				return this.options;
			}
		}

		/// <summary>
		/// Gets the addresses to which the notification will be sent.
		/// </summary>
		public String[] RecipientAddresses
		{
			get
			{
				// Returns a copy, so changing the array does not change the recipients.
				return this.addresses.ToArray();
			}
		}


		/// <summary>
		/// Remove the address at the specified index from the set of recipient addresses
		/// for this notification.
		/// </summary>
		/// <param name="index">Zero-based index of the entry in <see cref="EmailNotificationInfo.RecipientAddresses"/>   to remove.</param>
		public void RemoveAddressAt(Int32 index)
		{
			// Throws for an index out of range, and in that case nothing is marked as modified.
			this.addresses.RemoveAt(index);
			this.NoteModification(EmailNotificationProperties.Addresses);
		}

		/// <summary>
		/// Removes the specified address from the set of recipient addresses
		/// for this notification.
		/// </summary>
		/// <param name="addr">Address to be removed.</param>
		/// <returns><b>True</b> if the address was in the set and has been removed, <b>false</b> otherwise.</returns>
		/// <remarks>
		/// If the specified address is not in the recipients list,
		/// no action is taken and <b>false</b> is returned.
		/// </remarks>
		public Boolean RemoveAddress(String addr)
		{
			if (this.addresses.Remove(addr))
			{
				this.NoteModification(EmailNotificationProperties.Addresses);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes all addresses from the list of recipient addresses for this notification.
		/// </summary>
		public void ClearAddresses()
		{
			if (this.addresses.Count == 0)
			{
				return;
			}
			this.addresses.Clear();
			this.NoteModification(EmailNotificationProperties.Addresses);
		}

		/// <summary>
		/// Adds the given email to the list of recepient addresses for this notification.
		/// </summary>
		/// <param name="addr">Address to be added.</param>
		public void AddAddress(String addr)
		{
			// Duplicates are ignored, and adding an existing address does not mark the list as
			// modified.
			if (this.addresses.Contains(addr))
			{
				return;
			}
			this.addresses.Add(addr);
			this.NoteModification(EmailNotificationProperties.Addresses);
		}

		/// <summary>
		/// Gets the number of addresses in the recipient address list.
		/// </summary>
		public Int32 AddressCount
		{
			get
			{
				return this.addresses.Count;
			}
		}

		/// <summary>
		/// Gets the number of extra parameters in the set of extra parameters
		/// (known as "Options") associated with this notification.
		/// </summary>
		/// <seealso cref="Options"/>
		public Int32 OptionCount
		{
			get
			{
				return this.options.Count;
			}
		}

		/// <summary>
		/// Remove all extra options for this notification.
		/// </summary>
		public void ClearOptions()
		{
			if (this.options.Count == 0)
			{
				return;
			}
			this.options.Clear();
			this.NoteModification(EmailNotificationProperties.Options);
		}

		/// <summary>
		/// Determines whether the specified string is amongst the keys to the extra options that are recorded for this notification.
		/// </summary>
		/// <param name="option">A key value associated with an extra parameter for this notification.</param>
		/// <returns><b>true</b> if <paramref name="option"/> is amongst the keys; <b>false</b> otherwise.</returns>
		/// <seealso cref="Options"/>
		public Boolean ContainsOption(String option)
		{
			return this.options.ContainsKey(option);
		}

		/// <summary>
		/// Associates the given additional parameter to this notification.
		/// </summary>
		/// <param name="option">Name of the parameter.</param>
		/// <param name="value">Value of the parameter.</param>
		public void AddOption(String option, String value)
		{
			// Throws on a duplicate or null key, leaving the modified flags as they were.
			this.options.Add(option, value);
			this.NoteModification(EmailNotificationProperties.Options);
		}

		/// <summary>
		/// Removes the given extra parameter from the list of extra parameters for this notification.
		/// </summary>
		/// <param name="option">Option to remove.</param>
		/// <returns><b>True</b> if the option was found and removed, <b>false</b> otherwise.</returns>
		/// <remarks>
		/// If <paramref name="option"/> is not present, no action is taken and no exception is thrown.
		/// </remarks>
		/// <seealso cref="ContainsOption"/>
		public Boolean RemoveOption(String option)
		{
			if (this.options.Remove(option))
			{
				this.NoteModification(EmailNotificationProperties.Options);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Updates the properties of the current notification object to match the current state of
		/// this notification on the server.
		/// </summary>
		/// <param name="keepChanges">Controls whether to keep local user modifications, if any exist.</param>
		/// <remarks>
		/// <para>
		/// This instance must be created through the use of an <see cref="EmailNotificationReader"/>.
		/// Since the <see cref="EmailNotificationReader"/> is a lazy iterator over email notifications, 
		/// <b>Refresh</b> can be used to retrieve the most up-to-date values for the current values
		/// in the iterator.
		/// </para>
		/// </remarks>
		public void Refresh(Boolean keepChanges)
		{
			EmailNotificationInfo notif = null;
			if (Class == EmailNotificationClass.Repository)
			{
				notif = new RepositoryEmailNotificationInfo(sess);
			}
			else
			{
				notif = new ServerEmailNotificationInfo(serv);
			}

			// Fetches into a new object, so the server values can be merged one property at a
			// time.
			EmailNotification.GetFromServer(notif, this.GetUri(), serv, sess);

			if (!keepChanges)
			{
				// Clearing the flags first makes every property below take the server value.
				setProps = EmailNotificationProperties.None;
			}

			if (!IsPropertyModified(EmailNotificationProperties.Enabled))
				enabled = notif.enabled;
			// Takes over the fetched collections by reference instead of copying them.
			if (!IsPropertyModified(EmailNotificationProperties.Options))
				options = notif.options;
			if (!IsPropertyModified(EmailNotificationProperties.ServerProfile))
				serverProfile = notif.serverProfile;
			if (!IsPropertyModified(EmailNotificationProperties.Addresses))
				addresses = notif.addresses;

			NotificationType = notif.NotificationType;
		}

		/// <summary>
		/// Writes the current settings for this notification back to the server. If no settings have been
		/// changed, <b>Save</b> will not do anything.
		/// </summary>
		public void Save()
		{
			if (this.IsModified)
			{
				EmailNotification.SaveToServer(this, this.GetUri(), this.serv, this.sess);
			}
			// The flags are cleared even when nothing was sent; if SaveToServer throws, this line
			// is not reached and the flags stay set.
			this.setProps = EmailNotificationProperties.None;
		}

		internal void NoteModification(EmailNotificationProperties property)
		{
			setProps |= property;
		}

		private Boolean IsPropertyModified(EmailNotificationProperties property)
		{
			return (setProps & property) != EmailNotificationProperties.None;
		}

		internal Boolean FromXml(XmlReader reader)
		{
			// If the reader is not already on the element, it searches forward; false means no
			// notification element was found.
			if (reader.LocalName != "emailnotification" || reader.NodeType != XmlNodeType.Element)
			{
				if (!reader.ReadToFollowing("emailnotification", XmlUtil.LfNamespace))
					return false;
			}

			// An empty element carries no settings, so it is treated as not read.
			if (reader.IsEmptyElement)
				return false;

			while (!(reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "emailnotification" &&
				reader.NamespaceURI == XmlUtil.LfNamespace))
			{
				if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
				{
					switch (reader.LocalName)
					{
						case "emailtype":
							// The XML uses "enable" while ToXml writes "enabled"; both names are
							// kept as the code has them.
							NotificationType = XmlConvert.ToInt32(reader.ReadString() ?? "0");
							break;
						case "enable":
							// Only the text "1" counts as enabled; any other value means disabled.
							enabled = ((reader.ReadString() ?? "0") == "1");
							break;
						case "options":
							options.Clear();
							if (!reader.IsEmptyElement)
							{
								// Until </options> or EOF
								while (!(reader.LocalName == "options"
									&& reader.NodeType == XmlNodeType.EndElement))
								{
									if (reader.LocalName == "option" && reader.NodeType == XmlNodeType.Element)
									{
										// A missing value attribute becomes an empty string; a
										// repeated name throws.
										options.Add(reader.GetAttribute("name"), reader.GetAttribute("v") ?? "");
									}
									reader.Read();
									if (reader.EOF)
									{
										break;
									}
								}
							}
							break;
						case "emailserverprofile":
							serverProfile
								= XmlConvert.ToInt32(reader.GetAttribute("id") ?? "0");
							break;
						case "addresses":
							addresses.Clear();
							if (!reader.IsEmptyElement)
							{
								while (!(reader.LocalName == "addresses"
									&& reader.NodeType == XmlNodeType.EndElement))
								{
									if (reader.LocalName == "address" && reader.NodeType == XmlNodeType.Element)
									{
										addresses.Add(reader.ReadString());
									}
									reader.Read();
									if (reader.EOF)
									{
										break;
									}
								}
							}
							break;
					}
				}
				// Stops at the closing emailnotification tag or at end of file, so a truncated
				// document still returns true.
				reader.Read();
				if (reader.EOF)
				{
					break;
				}
			}
			return true;
		}

		internal HttpUrl GetUri()
		{
			switch (Class)
			{
				case EmailNotificationClass.Server:
					return EmailNotification.GetUri(NotificationType, true);
				case EmailNotificationClass.Repository:
					return EmailNotification.GetUri(NotificationType, false);
				default:
					// Class only ever yields Server or Repository, so this branch is reached only
					// if the enumeration gains a value.
					throw new NotSupportedException();
			}

		}

		[Flags]
		internal enum EmailNotificationProperties
		{
			None = 0x0,
			Enabled = 0x1,
			ServerProfile = 0x2,
			Options = 0x4,
			Addresses = 0x8,
			AllWritable = Enabled | ServerProfile | Options | Addresses,
			/// <summary>
			/// All and AllWritable currently hold the same bits.
			/// </summary>
			All = Enabled | ServerProfile | Options | Addresses
		}

		internal void ToXml(XmlWriter writer, Object[] args)
		{
			writer.WriteStartElement("LF", "emailnotification", XmlUtil.LfNamespace);

			// Only modified properties are written, so a save sends a partial update.
			if (IsPropertyModified(EmailNotificationProperties.Addresses))
			{
				writer.WriteStartElement("LF", "addresses", XmlUtil.LfNamespace);
				foreach (String i in addresses)
				{
					writer.WriteElementString("LF", "address", XmlUtil.LfNamespace, i);
				}
				writer.WriteEndElement();
			}

			if (IsPropertyModified(EmailNotificationProperties.Options))
			{
				writer.WriteStartElement("LF", "options", XmlUtil.LfNamespace);
				foreach (KeyValuePair<String, String> option in options)
				{
					writer.WriteStartElement("LF", "option", XmlUtil.LfNamespace);
					writer.WriteAttributeString("name", option.Key);
					writer.WriteAttributeString("v", option.Value ?? "");
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			if (IsPropertyModified(EmailNotificationProperties.Enabled))
			{
				writer.WriteElementString("LF", "enabled", XmlUtil.LfNamespace, enabled ? "1" : "0");
			}

			if (IsPropertyModified(EmailNotificationProperties.ServerProfile))
			{
				writer.WriteStartElement("LF", "emailserverprofile", XmlUtil.LfNamespace);
				writer.WriteAttributeString("id", serverProfile.ToString(CultureInfo.InvariantCulture));
				writer.WriteEndElement();
			}

			writer.WriteEndElement(); //emailnotification:emailnotification
		}

		// Base constructor.
		protected EmailNotificationInfo() { }


		/// <summary>
		/// Gets or sets the profile ID of the SMTP server used to connect to email.
		/// </summary>
		protected Int32 serverProfile;

		private EmailNotificationProperties setProps = EmailNotificationProperties.None;
		/// <summary>
		/// Server Handle
		/// This is valid even without being logged in.
		/// </summary>
		protected Server serv = null;

		/// <summary>
		/// The logged in session to the server.
		/// </summary>
		protected Session sess = null;
	}

	/// <summary>
	/// Gets information associated with notifications for a repository.
	/// </summary>
	/// <seealso cref="EmailNotificationReader"/>
	/// <seealso cref="EmailNotificationInfo"/>
	/// <remarks>
	/// Use the <see cref="EmailNotificationReader"/> to get a collection of 
	/// <see cref="RepositoryEmailNotificationInfo"/> objects. The properties
	/// of a object in this collection reflect the current configuration of 
	/// the Obnevio Server email-notification feature.
	/// </remarks>
	public sealed class RepositoryEmailNotificationInfo : EmailNotificationInfo
	{
		/// <summary>
		/// Gets the type of repository notification.
		/// </summary>
		/// <value>A value of <see cref="RepositoryEmailNotificationType"/> that indicates the type of notification.</value>
		public RepositoryEmailNotificationType Type { get { return (RepositoryEmailNotificationType)NotificationType; } }

		/// <summary>
		/// Gets or sets the profile ID of the SMTP server used to connect to email.
		/// </summary>
		public Int32 ServerProfileId
		{
			get
			{
				return serverProfile;
			}
			set
			{
				if (value != serverProfile)
				{
					serverProfile = value;
					this.NoteModification(EmailNotificationProperties.ServerProfile);
				}
			}
		}

		internal RepositoryEmailNotificationInfo(Session session)
		{
			sess = session;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="RepositoryEmailNotificationInfo"/> class
		/// using the specified <see cref="RepositoryEmailNotificationType"/> and <see cref="Session"/>.
		/// </summary>
		/// <param name="type">The <see cref="RepositoryEmailNotificationType"/> for this notification.</param>
		/// <param name="session">The <see cref="Session"/> on which actions to manage notifications may be called.</param>
		public RepositoryEmailNotificationInfo(RepositoryEmailNotificationType type, Session session)
		{
			sess = session;
			NotificationType = (Int32)type;
		}

		public Session Session { get { return sess; } }
	}
}
