using System;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Specifies that a given class is a database table
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class TableAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the name of the database table.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Specifies that a field or property is a database column
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ColumnAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the name of the database column.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Maps the entry.entry_id database column to <see cref="Id"/> property
    /// </summary>
    [Table(Name = "LF.entry")]
    public sealed class EntryRow
    {
        /// <summary>
        /// Entry ID of the folder, or return a value of -1 if this entry is a shortcut.
        /// </summary>
        [Column(Name = "entry_id")]
        public int Id { get; set; }

        /// <summary>
        /// Name of the directory entry.
        /// </summary>
        [Column(Name = "entry_name")]
        public string Name { get; set; }

        /// <summary>
        /// Entry ID of the parent folder.
        /// </summary>
        [Column(Name = "parent_id")]
        public int? ParentId { get; set; }

        /// <summary>
        /// A Entry ID of the entry that is pointed to if this item is a shortcut entry. 
        /// This value is -1 if this entry is a not a shortcut.
        /// </summary>
        [Column(Name = "link_to")]
        public int? LinkTo { get; set; }

        /// <summary>
        /// Time that the entry was created.
        /// </summary>
        [Column(Name = "created_date")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Name of the account that created the item.
        /// </summary>
        [Column(Name = "creator")]
        public string Creator { get; set; }

        /// <summary>
        /// Time at which the item was last modified.
        /// </summary>
        [Column(Name = "last_modified")]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// MIME type of the item, or NULL if no electronic document exists.
        /// </summary>
        [Column(Name = "mime_type")]
        public string MimeType { get; set; }

        /// <summary>
        /// Extension for the electronic document, or NULL if none exist.
        /// </summary>
        [Column(Name = "extension")]
        public string Extension { get; set; }

        /// <summary>
        /// Represents the type of an entry, with possible values 'doc', 'fold', 'link', 'proj', 'rec', 'series', 'trash' 'volume' and 'reud'.
        /// </summary>
        [Column(Name = "type")]
        public string EntryType { get; set; }

        /// <summary>
        /// Returns the number of pages in the document. This value is 0 if no pages exist in the document.
        /// </summary>
        [Column(Name = "page_count")]
        public int PageCount { get; set; }

        /// <summary>
        /// Entry ID of the volume object that contains the item. If the item is a volume, this Entry ID is the same as the object's Entry ID.
        /// </summary>
        [Column(Name = "volume_id")]
        public int? VolumeId { get; set; }

        /// <summary>
        /// The name of the containing volume.
        /// </summary>
        [Column(Name = "volume_name")]
        public string VolumeName { get; set; }

        /// <summary>
        /// The Entry ID of the template assigned to the entry.
        /// </summary>
        [Column(Name = "pset_id")]
        public int? TemplateId { get; set; }

        /// <summary>
        /// The name of the template assigned to the entry.
        /// </summary>
        [Column(Name = "pset_name")]
        public string TemplateName { get; set; }

        /// <summary>
        /// Indicates whether the document has been OCRed properly.
        /// Possible values are InProgress, Queued, Completed, Failed, NotRequired. 
        /// If the OCR status is NotRequired because the OCR Configuration option 
        /// was not specified then the WorkFlow property will be set to false, 
        /// otherwise it is set to true.(default: NotRequired)
        /// </summary>
        [Column(Name = "ocr_state")]
        public string OcrState { get; set; }

        /// <summary>
        /// Boolean value indicating whether the entry is indexed for full-text searching.
        /// </summary>
        [Column(Name = "indexed")]
        public bool IsIndexed { get; set; }

        /// <summary>
        /// Boolean value indicating whether the entry needs updated full-text indexing.
        /// </summary>
        [Column(Name = "needsindex")]
        public bool NeedsIndexing { get; set; }

        /// <summary>
        /// Boolean value indicating whether the Obnevio server is unable to index the entry for full-text searching.
        /// </summary>
        [Column(Name = "not_indexable")]
        public bool NotIndexable { get; set; }

        /// <summary>
        /// The name of the account that has checked out the document.
        /// </summary>
        [Column(Name = "checked_out_by")]
        public string CheckedOutBy { get; set; }

        /// <summary>
        /// The Entry ID of the account that has checked out the document.
        /// </summary>
        [Column(Name = "checked_out_id")]
        public int? CheckedOutById { get; set; }

        /// <summary>
        /// The number assigned to the version itself. The current version always has a version num of zero. 
        /// For previous versions, the version num is a negative one per version check-in. The initial value is -1, 
        /// the second value is -2, and so on. Entries that are not documents, will have a version of -1.
        /// </summary>
        [Column(Name = "version")]
        public int Version { get; set; }

        /// <summary>
        /// A version comment that the user entered when checking in this version.
        /// </summary>
        [Column(Name = "ver_comment")]
        public string VersionComment { get; set; }

        /// <summary>
        /// Boolean value indicating whether the document has pages (such as TIFF, FAX, PDF, and HTML).
        /// </summary>
        [Column(Name = "has_page")]
        public bool HasPages { get; set; }

        /// <summary>
        /// Boolean value indicating whether the selected item is a document with an associated electronic document.
        /// </summary>
        [Column(Name = "has_edoc")]
        public bool HasElecDoc { get; set; }

        /// <summary>
        /// Boolean value indicating whether text exists in the document's search zones.
        /// </summary>
        [Column(Name = "has_text_page")]
        public bool HasTextPages { get; set; }

        /// <summary>
        /// The name of the language that the item was indexed in.
        /// </summary>
        [Column(Name = "native_language")]
        public string Language { get; set; }

        /// <summary>
        /// The path of the entry.
        /// </summary>
        [Column(Name = "path")]
        public string Path { get; set; }
    }

    /// <summary>
    /// Maps the page database column to <see cref="EntryId"/>
    /// </summary>
    [Table(Name = "LF.page")]
    public sealed class PageRow
    {
        /// <summary>
        /// The Entry ID of the document that owns the page.
        /// </summary>
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }

        /// <summary>
        /// A number identifying the page with in the document where the first page number is 1
        /// </summary>
        [Column(Name = "page_num")]
        public int PageNumber { get; set; }

        /// <summary>
        /// Boolean value indicating whether the page has text.
        /// </summary>
        [Column(Name = "has_text")]
        public bool HasText { get; set; }

        /// <summary>
        /// Boolean value indicating whether the page has an image.
        /// </summary>
        [Column(Name = "has_image")]
        public bool HasImage { get; set; }

        /// <summary>
        /// Boolean value indicating whether the page has a thumbnail.
        /// </summary>
        [Column(Name = "has_thumbnail")]
        public bool HasThumbnail { get; set; }

        /// <summary>
        /// Boolean value indicating whether the page has word locations to highlight.
        /// </summary>
        [Column(Name = "has_location")]
        public bool HasWordLocations { get; set; }

        /// <summary>
        /// The name of the language that the page was indexed in.
        /// </summary>
        [Column(Name = "native_language")]
        public string Language { get; set; }
    }

    /// <summary>
    ///  Maps the LF.recycle_bin database column to <see cref="EntryId"/>
    /// </summary>
    [Table(Name = "LF.recycle_bin")]
    public sealed class RecycledEntryRow
    {
        /// <summary>
        /// Entry ID of the folder, or return a value of -1 if this entry is a shortcut.
        /// </summary>
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }

        /// <summary>
        /// The path of the original parent folder where the item was deleted from.
        /// </summary>
        [Column(Name = "orig_parent")]
        public string OriginalParent { get; set; }

        /// <summary>
        /// The name of the entry that was deleted.
        /// </summary>
        [Column(Name = "orig_name")]
        public string OriginalName { get; set; }

        /// <summary>
        /// The time that the document or folder was deleted at.
        /// </summary>
        [Column(Name = "deleted")]
        public DateTime DeletedOn { get; set; }

        /// <summary>
        /// Name of the account that deleted the items.
        /// </summary>
        [Column(Name = "deleter")]
        public string DeleterName { get; set; }
    }

    /// <summary>
    ///  Maps the volume database column to <see cref="Id"/>
    /// </summary>
    [Table(Name = "LF.volume")]
    public sealed class VolumeRow
    {
        /// <summary>
        /// The Entry ID of the volume.
        /// </summary>
        [Column(Name = "volume_id")]
        public int Id { get; set; }

        /// <summary>
        /// The name of the volume.
        /// </summary>
        [Column(Name = "volume_name")]
        public string Name { get; set; }

        /// <summary>
        /// The size of the volume, in bytes.
        /// </summary>
        [Column(Name = "vol_cursize")]
        public long CurrentSize { get; set; }

        /// <summary>
        /// The maximum size that the volume may grow to, in bytes.
        /// </summary>
        [Column(Name = "vol_maxsize")]
        public long MaximumSize { get; set; }

        /// <summary>
        /// true if the volume is a logical volume made up of subvolumes.
        /// </summary>
        [Column(Name = "is_logical")]
        public bool IsLogical { get; set; }

        /// <summary>
        /// The Entry ID of the volume from which this volume was created. If this value is NULL the volume was not created by copying any existing volumes.
        /// </summary>
        [Column(Name = "source_vol")]
        public int? SourceVolumeId { get; set; }

        /// <summary>
        /// If this volume is logical, then the Entry ID of the volume that represents the root volume for this volume. Otherwise, the ID of this volume.
        /// </summary>
        [Column(Name = "cur_physical_vol")]
        public int? CurrentPhysicalVolumeId { get; set; }

        /// <summary>
        /// If this is a logical volume, then it will return the volume number of the next volume to be created.
        /// </summary>
        [Column(Name = "next_vol_num")]
        public int? NextVolumeNumber { get; set; }
    }

    /// <summary>
    /// Maps the pset database column to <see cref="Id"/> property
    /// </summary>
    [Table(Name = "LF.pset")]
    public sealed class TemplateRow
    {
        /// <summary>
        /// The Entry ID of the template.
        /// </summary>
        [Column(Name = "pset_id")]
        public int Id { get; set; }

        /// <summary>
        /// The name of the template.
        /// </summary>
        [Column(Name = "pset_name")]
        public string Name { get; set; }

        /// <summary>
        /// The description of the template, if one exists.
        /// </summary>
        [Column(Name = "pset_descrip")]
        public string Description { get; set; }

        /// <summary>
        /// The color of the template in Obnevio Client (as an ABGN integer).
        /// </summary>
        [Column(Name = "pset_color")]
        public int? Color { get; set; }
    }

    /// <summary>
    /// Maps the prop_def database column to <see cref="Id"/> property
    /// </summary>
    [Table(Name = "LF.prop_def")]
    public sealed class FieldRow
    {
        /// <summary>
        /// The ID of the field.
        /// </summary>
        [Column(Name = "prop_id")]
        public int Id { get; set; }

        /// <summary>
        /// The name of the field.
        /// </summary>
        [Column(Name = "prop_name")]
        public string Name { get; set; }

        /// <summary>
        /// The property type. Can return string, number, date or binary.
        /// </summary>
        [Column(Name = "prop_type")]
        public string FieldType { get; set; }

        /// <summary>
        /// For string fields, the maximum number of characters that can be entered.
        /// </summary>
        [Column(Name = "prop_len")]
        public int? Length { get; set; }

        /// <summary>
        /// The description of the field.
        /// </summary>
        [Column(Name = "prop_descrip")]
        public string Description { get; set; }

        /// <summary>
        /// The Default String.
        /// </summary>
        [Column(Name = "default_str")]
        public string DefaultString { get; set; }

        /// <summary>
        /// The Default Number.
        /// </summary>
        [Column(Name = "default_num")]
        public double? DefaultNumber { get; set; }

        /// <summary>
        /// The Default Date.
        /// </summary>
        [Column(Name = "default_date")]
        public DateTime? DefaultDate { get; set; }

        /// <summary>
        /// The Default BLOB.
        /// </summary>
        [Column(Name = "default_bin")]
        public byte[] DefaultBlob { get; set; }

        /// <summary>
        /// The constraint.
        /// </summary>
        [Column(Name = "condition")]
        public string Constraint { get; set; }

        /// <summary>
        /// The constraint error.
        /// </summary>
        [Column(Name = "condition_err")]
        public string ConstraintError { get; set; }

        /// <summary>
        /// The field format that Obnevio Client uses.
        /// </summary>
        [Column(Name = "prop_format")]
        public int Format { get; set; }

        /// <summary>
        /// The symbol to display for currency and percent formats.
        /// </summary>
        [Column(Name = "prop_currency")]
        public string Currency { get; set; }

        /// <summary>
        /// For the other format, a custom pattern.
        /// </summary>
        [Column(Name = "prop_pattern")]
        public string FormatPattern { get; set; }
    }

    /// <summary>
    /// Maps the prop_value database column to <see cref="EntryId"/> property
    /// </summary>
    [Table(Name = "LF.prop_value")]
    public sealed class FieldValueRow
    {
        /// <summary>
        /// The ID of the entry.
        /// </summary>
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }

        /// <summary>
        /// The ID of the field whose value this represents.
        /// </summary>
        [Column(Name = "prop_id")]
        public int FieldId { get; set; }

        /// <summary>
        /// The name of the field whose value this represents.
        /// </summary>
        [Column(Name = "prop_name")]
        public string FieldName { get; set; }

        /// <summary>
        /// The data type of the field.
        /// </summary>
        [Column(Name = "prop_type")]
        public string FieldType { get; set; }

        /// <summary>
        /// The index within the value entries of this field.
        /// </summary>
        [Column(Name = "position")]
        public int Position { get; set; }

        /// <summary>
        /// The string value of the field.
        /// </summary>
        [Column(Name = "string_value")]
        public string String { get; set; }

        /// <summary>
        /// The numeric value of the field.
        /// </summary>
        [Column(Name = "number_value")]
        public double? Number { get; set; }

        /// <summary>
        /// The date value of the field.
        /// </summary>
        [Column(Name = "date_value")]
        public DateTime? DateTime { get; set; }

        /// <summary>
        /// The binary value of the field, or NULL if the field is not of type “binary”.
        /// </summary>
        [Column(Name = "binary_value")]
        public byte[] Blob { get; set; }
    }

    /// <summary>
    /// Maps the link_def database column to <see cref="Id"/> property
    /// </summary>
    [Table(Name = "LF.link_def")]
    public sealed class EntryLinkTypeRow
    {
        /// <summary>
        /// The entry link type's ID.
        /// </summary>
        [Column(Name = "link_id")]
        public int Id { get; set; }

        /// <summary>
        /// The name of the source label.
        /// </summary>
        [Column(Name = "src_label")]
        public string SourceLabel { get; set; }

        /// <summary>
        /// The name of the target label.
        /// </summary>
        [Column(Name = "trg_label")]
        public string TargetLabel { get; set; }

        /// <summary>
        /// The entry link type's description.
        /// </summary>
        [Column(Name = "link_descrip")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Maps the entry_link database column to <see cref="EntryLinkTypeId"/> property
    /// </summary>
    [Table(Name = "LF.entry_link")]
    public sealed class EntryLinkRow
    {
        /// <summary>
        /// The ID of the entry link.
        /// </summary>
        [Column(Name = "link_id")]
        public int EntryLinkTypeId { get; set; }

        /// <summary>
        /// The ID of the source entry.
        /// </summary>
        [Column(Name = "src_id")]
        public int SourceId { get; set; }

        /// <summary>
        /// The ID of the target entry.
        /// </summary>
        [Column(Name = "trg_id")]
        public int TargetId { get; set; }

        /// <summary>
        /// The entry link's description.
        /// </summary>
        [Column(Name = "elink_descrip")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Maps the tag_def database column to <see cref="Id"/> property
    /// </summary>
    [Table(Name = "LF.tag_def")]
    public sealed class TagRow
    {
        /// <summary>
        /// The unique ID of the tag.
        /// </summary>
        [Column(Name = "tag_id")]
        public int Id { get; set; }

        /// <summary>
        /// The unique name of the tag.
        /// </summary>
        [Column(Name = "tag_name")]
        public string Name { get; set; }

        /// <summary>
        /// The description of the tag.
        /// </summary>
        [Column(Name = "tag_descrip")]
        public string Description { get; set; }

        /// <summary>
        /// Boolean value indicating whether the tag is secure.
        /// </summary>
        [Column(Name = "is_secure")]
        public bool IsSecure { get; set; }
    }

    /// <summary>
    /// Maps the entry_tag database column to <see cref="EntryId"/> property
    /// </summary>
    [Table(Name = "LF.entry_tag")]
    public sealed class EntryTagRow
    {
        /// <summary>
        /// The ID of the entry.
        /// </summary>
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }

        /// <summary>
        /// The ID of the tag being assigned.
        /// </summary>
        [Column(Name = "tag_id")]
        public int TagId { get; set; }

        /// <summary>
        /// A description of how and why the tag is being applied to the document.
        /// </summary>
        [Column(Name = "et_descrip")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Maps the annotation database column to <see cref="EntryId"/> property
    /// </summary>
    [Table(Name = "LF.annotation")]
    public sealed class AnnotationRow
    {
        /// <summary>
        /// Full-domain 32-bit number that is unique to a document.
        /// </summary>
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }

        /// <summary>
        /// The Entry Page Number on which the annotation is located on.
        /// </summary>
        [Column(Name = "ann_page")]
        public int PageNumber { get; set; }

        /// <summary>
        /// First color coded value used for the annotation. Value includes a level of transparency.
        /// </summary>
        [Column(Name = "ann_color1")]
        public int? Color1 { get; set; }

        /// <summary>
        /// Second color coded value used in the creation of the annotation. Value includes a level of transparency.
        /// </summary>
        [Column(Name = "ann_color2")]
        public int? Color2 { get; set; }

        /// <summary>
        /// Thirdt color coded value used in the creation of the annotation. Value includes a level of transparency. 
        /// Used only for filled robus and ellipses.
        /// </summary>
        [Column(Name = "ann_color3")]
        public int? Color3 { get; set; }

        /// <summary>
        /// X coordinate of annotation's first coordinate or point.
        /// </summary>
        [Column(Name = "pos1")]
        public int? Position1 { get; set; }

        /// <summary>
        /// Y coordinate of annotation's first coordinate or point.
        /// </summary>
        [Column(Name = "pos2")]
        public int? Position2 { get; set; }

        /// <summary>
        /// X coordinate of annotation's second coordinate.
        /// </summary>
        [Column(Name = "pos3")]
        public int? Position3 { get; set; }

        /// <summary>
        /// Y coordinate of annotation's second coordinate.
        /// </summary>
        [Column(Name = "pos4")]
        public int? Position4 { get; set; }

        /// <summary>
        /// X coordinate of annotation's second coordinate. Where applicable.
        /// </summary>
        [Column(Name = "pos5")]
        public int? Position5 { get; set; }

        /// <summary>
        /// Y coordinate of annotation's second coordinate. Where applicable.
        /// </summary>
        [Column(Name = "pos6")]
        public int? Position6 { get; set; }

        /// <summary>
        /// Angle of the rotation for stamp, highlight and text annotations.
        /// </summary>
        [Column(Name = "rotation")]
        public int? Rotation { get; set; }

        /// <summary>
        /// Style of the line used in the creation of the annotation.
        /// </summary>
        [Column(Name = "style1")]
        public int? Style1 { get; set; }

        /// <summary>
        /// Style of the arrow head style for arrow annotation.
        /// </summary>
        [Column(Name = "style2")]
        public int? Style2 { get; set; }

        /// <summary>
        /// Not used.
        /// </summary>
        [Column(Name = "style3")]
        public int? Style3 { get; set; }

        /// <summary>
        /// Thickness of line in pixels.
        /// </summary>
        [Column(Name = "thickness")]
        public int? Thickness { get; set; }

        /// <summary>
        /// Level of annotation opacity expressed as a percentage where a value of 0 means fully transparent and 100 means fully opaque or 7 for highlight (non-configurable).
        /// </summary>
        [Column(Name = "opacity")]
        public int? Opacity { get; set; }

        /// <summary>
        /// Date annotation was created.
        /// </summary>
        [Column(Name = "ann_create_date")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Date annotation was last modified.
        /// </summary>
        [Column(Name = "ann_last_modified")]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// The name of the account who created the annotation.
        /// </summary>
        [Column(Name = "ann_creator")]
        public string Creator { get; set; }

        /// <summary>
        /// User entered comment to describe the annotation.
        /// </summary>
        [Column(Name = "ann_comment")]
        public string Comment { get; set; }

        /// <summary>
        /// The type of an annotation. Possible values: 'arrow', 'bitmap', 'ellipse', 'filled_poly', 'freehand', 'highlight', 'lformat_text', 'line', 'poly_line', 'redaction', 'rich_text', 'stamp', 'text_stamp', 'rect'.
        /// </summary>
        [Column(Name = "ann_type")]
        public string AnnotationType { get; set; }

        /// <summary>
        /// For stamp annotations, the name of the stamp.
        /// </summary>
        [Column(Name = "ann_stamp_name")]
        public string StampName { get; set; }

        /// <summary>
        /// For text stamps, the text of the stamp.
        /// </summary>
        [Column(Name = "ann_text")]
        public string Text { get; set; }

        /// <summary>
        /// For text stamps, the character height of the front.
        /// </summary>
        [Column(Name = "ann_textsize")]
        public int? TextSize { get; set; }
    }

    /// <summary>
    /// Maps the trustee database column to <see cref="Id"/> property
    /// </summary>
    [Table(Name = "LF.trustee")]
    public sealed class LfAccountRow
    {
        /// <summary>
        /// The ID of the account.
        /// </summary>
        [Column(Name = "trustee_id")]
        public int Id { get; set; }

        /// <summary>
        /// The name of the account.
        /// </summary>
        [Column(Name = "trustee_name")]
        public string Name { get; set; }

        /// <summary>
        /// The description of the account.
        /// </summary>
        [Column(Name = "descrip")]
        public string Description { get; set; }

        /// <summary>
        /// The SID of the account.
        /// </summary>
        [Column(Name = "sid")]
        public string SecurityIdentifier { get; set; }

        /// <summary>
        /// The type of account.
        /// </summary>
        [Column(Name = "type")]
        public string AccountType { get; set; }
    }

    /// <summary>
    /// Maps the trustee_attr database column to <see cref="AccountName"/> property
    /// </summary>
    [Table(Name = "LF.trustee_attr")]
    public sealed class TrusteeAttributeRow
    {
        /// <summary>
        /// The name of the account.
        /// </summary>
        [Column(Name = "trustee_name")]
        public string AccountName { get; set; }

        /// <summary>
        /// The name of the attribute.
        /// </summary>
        [Column(Name = "attr_name")]
        public string AttributeName { get; set; }

        /// <summary>
        /// The value of the attribute.
        /// </summary>
        [Column(Name = "attr_val")]
        public string Value { get; set; }

        /// <summary>
        /// The SID of the account.
        /// </summary>
        [Column(Name = "sid")]
        public string AccountSecurityIdentifier { get; set; }
    }

    /// <summary>
    /// Maps the trustee_grp_list database column to <see cref="AccountId"/> property
    /// </summary>
    [Table(Name = "LF.trustee_grp_list")]
    public sealed class LfAccountGroupsRow
    {
        /// <summary>
        /// The account's ID.
        /// </summary>
        [Column(Name = "trustee_id")]
        public int AccountId { get; set; }

        /// <summary>
        /// The ID of a group to which the account belongs.
        /// </summary>
        [Column(Name = "group_id")]
        public int GroupId { get; set; }
    }

    /// <summary>
    /// Maps the trusted_group_list database column to <see cref="AccountSecurityIdentifier"/> property
    /// </summary>
    [Table(Name = "LF.trusted_group_list")]
    public sealed class TrustedGroupsRow
    {
        /// <summary>
        /// The SID of the trusted account.
        /// </summary>
        [Column(Name = "sid")]
        public string AccountSecurityIdentifier { get; set; }

        /// <summary>
        /// The ID of a group to which the account belongs.
        /// </summary>
        [Column(Name = "group_id")]
        public int GroupId { get; set; }
    }

    /// <summary>
    /// Maps the elect_type database column to <see cref="MimeType"/> property
    /// </summary>
    [Table(Name = "LF.elect_type")]
    public sealed class ElecDocTypeRow
    {
        /// <summary>
        /// The MIME type of the allowed electronic document.
        /// </summary>
        [Column(Name = "mime_type")]
        public string MimeType { get; set; }

        /// <summary>
        /// The extension of the allowed electronic document.
        /// </summary>
        [Column(Name = "extension")]
        public string Extension { get; set; }
    }

    /// <summary>
    /// Maps the Ldap_Allow database column to <see cref="SecurityIdentifier"/> property.
    /// </summary>
    [Table(Name = "LF.Ldap_Allow")]
    public sealed class LdapAllowRow
    {
        /// <summary>
        /// The SID of an approved entry.
        /// </summary>
        [Column(Name = "sid")]
        public string SecurityIdentifier { get; set; }
    }

    /// <summary>
    /// Maps the Ldap_Deny database column to <see cref="SecurityIdentifier"/> property.
    /// </summary>
    [Table(Name = "LF.Ldap_Deny")]
    public sealed class LdapDenyRow
    {
        /// <summary>
        /// The SID of a denied entry.
        /// </summary>
        [Column(Name = "sid")]
        public string SecurityIdentifier { get; set; }
    }
}
