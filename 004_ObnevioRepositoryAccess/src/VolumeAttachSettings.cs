using System;
using System.Collections.Generic;


namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A template name mapping.
    /// </summary>
    [Serializable]
    public struct TemplateMapping
    {
        string externalName;
        string newName;

        /// <summary>
        /// Gets the external name.
        /// </summary>
        public string ExternalName
        {
            get { return externalName; }
        }

        /// <summary>
        /// Gets the new name.
        /// </summary>
        public string NewName
        {
            get { return newName; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateMapping"/> struct.
        /// </summary>
        /// <param name="externalName">Must not be null or empty.</param>
        /// <param name="newName">Must not be null or empty.</param>
        public TemplateMapping(string externalName, string newName)
        {
            if (String.IsNullOrEmpty(externalName))
                throw new ArgumentException("External name cannot be null or empty.", "externalName");
            if (String.IsNullOrEmpty(newName))
                throw new ArgumentException("New name cannot be null or empty.", "newName");

            this.externalName = externalName;
            this.newName = newName;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="other">The object to compare with the current object.</param>
        /// <returns>
        /// True if obj has the same value as the current object, otherwise False.
        /// </returns>
        public bool Equals(TemplateMapping other)
        {
            // Compares ordinally by both names through operator ==.
            return this == other;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the currentobject.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        /// True if obj has the same value as the current object, otherwise False.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (!(obj is TemplateMapping))
                return false;

            return this == (TemplateMapping)obj;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Throws on a default-constructed instance because both names are null.
            return externalName.GetHashCode() ^ newName.GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current object.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}]->[{1}]", externalName, newName);
        }

        public static bool operator == (TemplateMapping x, TemplateMapping y)
        {
            // Two default instances are equal because both have null names.
            return x.externalName == y.externalName && x.newName == y.newName;
        }

        public static bool operator !=(TemplateMapping x, TemplateMapping y)
        {
            return x.externalName != y.externalName || x.newName != y.newName;
        }
    }

    /// <summary>
    /// A read-only collection of template mappings.
    /// </summary>
    [Serializable]
    public sealed class TemplateMappingCollection : System.Collections.ObjectModel.ReadOnlyCollection<TemplateMapping>
    {
        internal TemplateMappingCollection(List<TemplateMapping> mapping)
            : base(mapping)
        {
        }
    }

    /// <summary>
    /// A field name mapping.
    /// </summary>
    [Serializable]
    public struct FieldMapping
    {
        string externalTemplateName;
        string externalFieldName;
        string newFieldName;

        /// <summary>
        /// Gets the external template name.
        /// </summary>
        /// <remarks>
        /// This value is never null; it is empty if the mapping is for global fields.
        /// </remarks>
        public string ExternalTemplateName
        {
            get { return externalTemplateName; }
        }

        /// <summary>
        /// Gets the external field name.
        /// </summary>
        public string ExternalFieldName
        {
            get { return externalFieldName; }
        }

        /// <summary>
        /// Gets the new name.
        /// </summary>
        public string NewFieldName
        {
            get { return newFieldName; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldMapping"/> struct.
        /// </summary>
        /// <param name="externalTemplateName">(optional) External name of the template being remapped; 
        /// specify empty or null for a global field mapping</param>
        /// <param name="externalFieldName">External name of the field.</param>
        /// <param name="newFieldName">New name of the field.</param>
        public FieldMapping(string externalTemplateName, string externalFieldName, string newFieldName)
        {
            if (String.IsNullOrEmpty(externalFieldName))
                throw new ArgumentException("External field name cannot be null or empty.", "externalFieldName");
            if (String.IsNullOrEmpty(newFieldName))
                throw new ArgumentException("New field name cannot be null or empty.", "newFieldName");

            // Null is stored as empty, so global mappings always compare and hash with an empty
            // template name.
            this.externalTemplateName = externalTemplateName ?? String.Empty;
            this.externalFieldName = externalFieldName;
            this.newFieldName = newFieldName;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="other">The object to compare with the current object.</param>
        /// <returns>
        /// True if obj has the same value as the current object, otherwise False.
        /// </returns>
        public bool Equals(FieldMapping other)
        {
            return this == other;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the currentobject.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        /// True if obj has the same value as the current object, otherwise False.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (!(obj is FieldMapping))
                return false;

            return this == (FieldMapping)obj;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Hashing a default instance throws NullReferenceException because its fields are
            // null.
            return externalTemplateName.GetHashCode() ^ externalFieldName.GetHashCode() ^newFieldName.GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current object.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}]:[{1}]->[{2}]", externalTemplateName, externalFieldName, newFieldName);
        }

        public static bool operator ==(FieldMapping x, FieldMapping y)
        {
            // Template, field and new name must all match ordinally for two mappings to be equal.
            return x.externalTemplateName == y.externalTemplateName && x.externalFieldName == y.externalFieldName && x.newFieldName == y.newFieldName;
        }

        public static bool operator !=(FieldMapping x, FieldMapping y)
        {
            return x.externalTemplateName != y.externalTemplateName || x.externalFieldName != y.externalFieldName || x.newFieldName != y.newFieldName;
        }
    }

    /// <summary>
    /// A read-only collection of field mappings.
    /// </summary>
    [Serializable]
    public sealed class FieldMappingCollection : System.Collections.ObjectModel.ReadOnlyCollection<FieldMapping>
    {
        internal FieldMappingCollection(List<FieldMapping> mapping)
            : base(mapping)
        {
        }
    }

    /// <summary>
    /// Provides the settings used when attaching a Obnevio Volume.
    /// </summary>
    [Serializable]
    public sealed class VolumeAttachSettings
    {
        /// <summary>
        /// The defaults are the root path, every file kind on fixed media, and unlimited size (-1).
        /// </summary>
        string importPath = "\\";
        bool imageFixed = true;
        bool textFixed = true;
        bool edocFixed = true;
        long maxSize = -1;
        /// <summary>
        /// Null until set. The setter rejects null and empty but cannot force a value to be
        /// assigned.
        /// </summary>
        string externalPath;
        string fixedPath;
        string removablePath;
        DocumentConflictStrategy onDocConflict;
        FolderConflictStrategy onFolderConflict;
        IndexOption indexOption;
        List<TemplateMapping> templateMap = new List<TemplateMapping>();
        List<FieldMapping> fieldMap = new List<FieldMapping>();

        /// <summary>
        /// Gets or sets the path to the Obnevio Volume to attach.
        /// </summary>
        /// <remarks>
        /// This property must be set to a non-empty string prior to using the settings
        /// object in an activity.
        /// </remarks>
        public string ExternalPath
        {
            get { return externalPath; }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("value");
                externalPath = value;
            }
        }

        /// <summary>
        /// Gets or sets the root repository path to which the Obnevio Volume is added.
        /// </summary>
        /// <remarks>
        /// This property must be a non-empty string.
        /// </remarks>
        public string ImportPath 
        { 
            get { return importPath; } 
            set 
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("value");
                importPath = value;
            } 
        }

        /// <summary>
        /// Gets or sets the path to the Fixed Size Media Volume.
        /// </summary>
        public string FixedPath
        {
            get { return fixedPath; }
            set { fixedPath = value; }
        }

        public string Password { get; set; }
        public bool IncludeAllMetaData { get; set; }
        public bool TemplateNamesMustMatch { get; set; }
        
        /// <summary>
        /// Gets or sets the path to the Removable Media Volume.
        /// </summary>
        public string RemovablePath
        {
            get { return removablePath; }
            set { removablePath = value; }
        }

		/// <summary>
		/// Gets or sets whether the images will reside on fixed media. The fixed export path must have been
		/// specified.
		/// </summary>
        public bool IsImageFixed
        {
            get { return imageFixed; }
            set { imageFixed = value; }
        }

        public bool IsReadOnly { get; set; }
        public bool IsWriteOnce { get; set; }
        
        /// <summary>
        /// Gets or sets whether the text files will reside on fixed media. The fixed export path must have been
        /// specified.
        /// </summary>
        /// <remarks>
        /// By the VFS volume specification, text files must be fixed if the media is fixed.
        /// </remarks>
        public bool IsTextFixed
        {
            get { return textFixed; }
            set { textFixed = value; }
        }

        /// <summary>
        /// Gets or sets whether the native files will reside on fixed media.
        /// </summary>
        public bool IsEDocFixed
        {
            get { return edocFixed; }
            set { edocFixed = value; }
        }

        /// <summary>
        /// Gets or sets the maximum volume size, in bytes. Specify -1 for unlimited.
        /// </summary>
        public long MaximumSize 
        {
            get { return maxSize; }
            set 
            {
                // -1 means unlimited. Zero and positive values are byte limits, and anything below
                // -1 is rejected.
                if (value < -1)
                    throw new ArgumentOutOfRangeException("value");
                maxSize = value;
            }
        }
        
        public DocumentConflictStrategy OnDocumentConflict
		{
            get { return onDocConflict; }
            set { onDocConflict = value; }
		}
        
        public FolderConflictStrategy OnFolderConflict
		{
            get { return onFolderConflict; }
            set 
            {
                // Fail is never accepted for folder conflicts. The default value of the enum is
                // not checked here.
                if (value == FolderConflictStrategy.Fail)
                    throw new ArgumentOutOfRangeException();
                onFolderConflict = value;
            }
		}

        public IndexOption IndexOption
		{
            get { return indexOption; }
            set { indexOption = value; }
		}

        /// <summary>
        /// Gets a collection of the template mappings provided in the settings.
        /// </summary>
        public TemplateMappingCollection TemplateMappings
        {
            // Each call wraps the live list in a new read-only view. Later Add and Remove calls
            // show through existing views.
            get { return new TemplateMappingCollection(templateMap); }
        }

        /// <summary>
        /// Gets a collection of the field mappings provided in the settings.
        /// </summary>
        public FieldMappingCollection FieldMappings
        {
            get { return new FieldMappingCollection(fieldMap); }
        }

        /// <summary>
        /// Adds a template mapping to the settings object. 
        /// If the existing mapping has the same external name, the new mapping replaces the old one.
        /// </summary>
        /// <param name="mapping">The mapping to add.</param>
        public void AddTemplateMapping(TemplateMapping mapping)
        {
            // External names are unique in this list. A match is replaced in place, so its
            // position is kept.
            for (int i = 0; i < templateMap.Count; i++)
            {
                if (templateMap[i].ExternalName == mapping.ExternalName)
                {
                    templateMap[i] = mapping;
                    return;
                }
            }

            templateMap.Add(mapping);
        }

        /// <summary>
        /// Removes a template mapping from the settings object.
        /// </summary>
        /// <param name="externalName">The external name of the mapping to remove.</param>
        /// <returns>True if the mapping was removed, otherwise False.</returns>
        public bool RemoveTemplateMapping(string externalName)
        {
            // Null is treated as empty, which can never match because TemplateMapping rejects
            // empty names.
            if (externalName == null)
                externalName = String.Empty;

            for (int i = 0; i < templateMap.Count; i++)
            {
                if (templateMap[i].ExternalName == externalName)
                {
                    templateMap.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a field mapping to the settings object.
        /// If an existing mapping has the same external name, and the same template name (if specified),
        /// the new mapping replaces the old.
        /// </summary>
        /// <param name="mapping">The mapping to add.</param>
        public void AddFieldMapping(FieldMapping mapping)
        {
            // look for existing mapping; just replace it

            for (int i = 0; i < fieldMap.Count; i++)
            {
                FieldMapping existing = fieldMap[i];
                // The key is the pair of template name and field name. The same field name under
                // different templates gives separate entries.
                if (existing.ExternalTemplateName == mapping.ExternalTemplateName)
                {
                    if (fieldMap[i].ExternalFieldName == mapping.ExternalFieldName)
                    {
                        fieldMap[i] = mapping;
                        return;
                    }
                }
            }

            fieldMap.Add(mapping);
        }

        /// <summary>
        /// Removes a field mapping from the settings object.
        /// </summary>
        /// <param name="externalTemplateName">The external template name of the mapping to remove, or empty for a global field mapping.</param>
        /// <param name="externalFieldName">The external field name of the mapping to remove.</param>
        /// <returns>True if the mapping was removed, otherwise False.</returns>
        public bool RemoveFieldMapping(string externalTemplateName, string externalFieldName)
        {
            // Null is rejected here, while FieldMapping accepts null. Pass String.Empty to remove
            // a global mapping.
            if (externalTemplateName == null)
                throw new ArgumentNullException("externalTemplateName");
            if (externalFieldName == null)
                throw new ArgumentNullException("externalFieldName");

            for (int i = 0; i < fieldMap.Count; i++)
            {
                FieldMapping existing = fieldMap[i];
                if (existing.ExternalTemplateName == externalTemplateName)
                {
                    if (fieldMap[i].ExternalFieldName == externalFieldName)
                    {
                        fieldMap.RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
