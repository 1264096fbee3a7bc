using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Represents a security level that can be assigned to an entry or documents.
	/// </summary>
	public class ClassificationLevelInfo : ObnevioObject
	{
		/// <summary>
		/// AllWritable and All currently name the same three flags.
		/// </summary>
		[Flags]
		private enum ClassificationLevelProperties : int
		{
			LevelNumber		= 0x01,
			Name			= 0x02,
			Description		= 0x04,
			AllWritable		= LevelNumber | Name | Description,
			All				= LevelNumber | Name | Description
		};

		#region Fields

		int levelNum;
		string name;
		string description;

		/// <summary>Tracks modified properties.</summary>
		ClassificationLevelProperties setProps;
		/// <summary>Is this a local instance only.</summary>
		bool isNew = true;

		#endregion

		#region Constructors

		/// <summary>
		/// Default construtor. Constructs an empty object with no pre-existing session from which to default.
		/// You must explicitly set the session property on this instance.
		/// </summary>
		public ClassificationLevelInfo() { }

		/// <summary>
		/// Constructs an empty object with the specified session from which to default.
		/// </summary>
		/// <param name="session">A repository session object.</param>
		/// <exception cref="ArgumentNullException"><paramref name="session"/> is null.</exception>
		public ClassificationLevelInfo(Session session)
			: base(session) { }

		/// <summary>
		/// Constructs this object to represent a repository-side object.
		/// </summary>
		/// <param name="level"></param>
		/// <param name="session"></param>
		internal ClassificationLevelInfo(int level, Session session)
			: base(session)
		{
			levelNum = level;
			isNew = false;
		}

		#endregion

		/// <summary>
		/// Gets or sets the level number.
		/// </summary>
		/// <exception cref="InvalidOperationException">When called and the instance is not new, i.e.,
		/// it represents an actual classification level already stored on the server.</exception>
		public int LevelNumber
		{
			get { return levelNum; }
			set
			{
				// The level number is fixed once the object stands for a stored level. It is never
				// recorded in setProps, so changing it is never saved as a modification.
				if (!IsNew)
					throw new InvalidOperationException();
				if (value < 1 && value > 32767)
					throw new ArgumentOutOfRangeException("value");

				levelNum = value;
			}
		}

		/// <summary>
		/// Gets or sets the level name.
		/// </summary>
		public string Name
		{
			get { return name; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("name");
				if (name != value)
				{
					name = value;
					NoteModification(ClassificationLevelProperties.Name);
				}
			}
		}

		/// <summary>
		/// Gets or sets the description for this level.
		/// </summary>
		public string Description
		{
			get { return description; }
			set
			{
				if (description != value)
				{
					description = value;
					NoteModification(ClassificationLevelProperties.Description);
				}
			}
		}

		/// <summary>
		/// Gets if any of the settable properties of this object have been modified and not saved to the repository.
		/// </summary>
		public override bool IsModified => setProps != 0;

		/// <summary>
		/// Gets if this is a local-only object and changes will not take effect until this object is saved.
		/// </summary>
		public override bool IsNew => isNew;

		/// <summary>
		/// Marks this object for deletion on the server when saved and sets it to pending.
		/// </summary>
		/// <exception cref="InvalidOperationException">When called and the instance is new
		/// and not yet saved to the server.</exception>
		public void Delete()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			// no modified, so just set to delete
			WillDelete = true;
		}

		/// <summary>
		/// Updates the information to the latest from the repository.
		/// </summary>
		/// <param name="keepChanges">True to keep, or false to revert, any changes made to this object.</param>
		/// <exception cref="NoConnectionException">If there is no connection to the repository.</exception>
		/// <exception cref="InvalidOperationException">If this object is new and not saved to the repository.</exception>
		public override void Refresh(bool keepChanges)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();

			// Fetching into a separate instance lets local edits be kept property by property.
			var levelInfo = new ClassificationLevelInfo(levelNum, Session);
			ClassificationLevel.GetFromServer(levelInfo, GetUri(), Session);

			// Discarding changes clears the flags first, so every property below is overwritten
			// from the server.
			if (!keepChanges)
			{
				WillDelete = false;
				setProps = 0;
			}

			if (!IsPropertyModified(ClassificationLevelProperties.Description))
				description = levelInfo.description;

			if (!IsPropertyModified(ClassificationLevelProperties.Name))
				name = levelInfo.name;

			if (!IsPropertyModified(ClassificationLevelProperties.LevelNumber))
				levelNum = levelInfo.levelNum;

			// Pending is cleared only when nothing is left to delete or save.
			if (!WillDelete && setProps == 0)
				ClearPending();
		}

		/// <summary>
		/// Saves any changes made to this object to the repository and sets the pending status to true.
		/// </summary>
		/// <exception cref="NoConnectionException">If there is no connection to the repository.</exception>
		public override void Save()
		{
			if (!IsConnected) throw new NoConnectionException();

			if (WillDelete)
			{
				// Deletion takes precedence over any pending modifications, and levelNum is zeroed
				// afterwards.
				ClassificationLevel.DeleteFromServer(GetUri(), Session);
				levelNum = 0;
			}
			else if (IsNew || IsModified)
			{
				// IsNew is passed so the server call can tell a create from an update. Flags are
				// reset only if the call returns without throwing.
				ClassificationLevel.SaveToServer(this, GetUri(), IsNew, Session);
				isNew = false;
				setProps = 0;
			}
			else
				return;

			ClearPending();
		}

		internal void FromXml(XmlReader reader)
		{
			// Reads until the classlevel end element or EOF. levelnum is parsed as a 16-bit value,
			// so anything outside that range throws.
			isNew = false;
			while (!reader.EOF)
			{
				if (reader.LocalName == "classlevel" && reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace)
					break;
				if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
				{
					if (reader.LocalName == "levelnum")
						levelNum = XmlConvert.ToInt16(reader.ReadString());
					else if (reader.LocalName == "name")
						name = reader.ReadString() ?? "";
					else if (reader.LocalName == "descrip")
						description = reader.ReadString() ?? "";
				}

				reader.Read();
			}
		}

		internal void ToXml(XmlWriter writer)
		{
			// Only the name and description are written; the level number travels in the URI.
			writer.WriteStartElement("LF", "classlevel", XmlUtil.LfNamespace);
						writer.WriteElementString("LF", "name", XmlUtil.LfNamespace, name);
						writer.WriteElementString("LF", "descrip", XmlUtil.LfNamespace, description);
			writer.WriteEndElement();
		}

		private HttpUrl GetUri()
		{
			return ClassificationLevel.GetUri(levelNum);
		}

		private void NoteModification(ClassificationLevelProperties property)
		{
			// Every recorded change also marks the object as pending.
			setProps |= property;
			SetPending();
		}

		private bool IsPropertyModified(ClassificationLevelProperties property)
		{
			return (setProps & property) != 0;
		}
	}
}
