/*
 * Identifies a column to sort by, either a built-in SystemColumn value or a template field name,
 * and gives it value semantics for equality, hashing and ordering. The kind of column depends only
 * on whether fieldName is null, so every member branches on that one field. Ordering puts field
 * columns before system columns, orders system columns by enum value and orders field names
 * ordinally without regard to case. ToString returns the field name or the fixed key that
 * ColumnToString assigns to a system column. ColumnIdToSystemColumn converts a ColumnID to its
 * SystemColumn through a static lookup table.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>  Represents the different types of columns that can be used to sort. </summary>
    [Serializable]
    public sealed class ColumnSpecifier : IComparable<ColumnSpecifier>, IComparable, IEquatable<ColumnSpecifier>
    {
        /// <summary>
        /// One row of the lookup table that pairs a ColumnID with the SystemColumn it converts to.
        /// </summary>
        private struct ColTypeRelation
        {
            /// <summary>
            /// The value that ColumnIdToSystemColumn returns when this row's columnId matches.
            /// </summary>
            public SystemColumn column;
            /// <summary>
            /// The key that ColumnIdToSystemColumn compares against its argument.
            /// </summary>
            public ColumnID columnId;
            /// <summary>
            /// Sets both fields so that each table row below fits on one line.
            /// </summary>
            public ColTypeRelation(SystemColumn column, ColumnID columnId)
            {
                this.column = column;
                this.columnId = columnId;
            }
        }
        /// <summary>
        /// ColumnIdToSystemColumn scans this table linearly, and the first row whose columnId
        /// matches wins, so a duplicate ColumnID further down would never be reached.
        /// ColumnID.Property maps to SystemColumn.None, which is also the result for an ID with no
        /// row, so a caller cannot tell the two apart from the result. Some values that
        /// ColumnToString handles, such as HasSignature, ETag and HasText, have no row here and are
        /// never produced by the lookup. A new column needs a row here as well as a case in
        /// ColumnToString.
        /// </summary>
        private static readonly ColTypeRelation[] colTypeRelations = new ColTypeRelation[]
		{
			new ColTypeRelation(SystemColumn.None, ColumnID.Property),
			new ColTypeRelation(SystemColumn.Id, ColumnID.Id),
			new ColTypeRelation(SystemColumn.ParentId, ColumnID.ParentId),
			new ColTypeRelation(SystemColumn.LinkTo, ColumnID.LinkTo),
			new ColTypeRelation(SystemColumn.LinkType, ColumnID.LinkType),
			new ColTypeRelation(SystemColumn.Name, ColumnID.Name),
			new ColTypeRelation(SystemColumn.DisplayName, ColumnID.DisplayName),
			new ColTypeRelation(SystemColumn.Path, ColumnID.Path),
			new ColTypeRelation(SystemColumn.TemplateName, ColumnID.TemplateName),
			new ColTypeRelation(SystemColumn.TemplateId, ColumnID.TemplateId),
			new ColTypeRelation(SystemColumn.VolumeName, ColumnID.VolumeName),
			new ColTypeRelation(SystemColumn.VolumeId, ColumnID.VolumeId),
			new ColTypeRelation(SystemColumn.OcrPageCount, ColumnID.OcrPageCount),
			new ColTypeRelation(SystemColumn.Flags, ColumnID.Flags),
			new ColTypeRelation(SystemColumn.CreationDate, ColumnID.CreatedDate),
			new ColTypeRelation(SystemColumn.LastModified, ColumnID.LastModifiedDate),
			new ColTypeRelation(SystemColumn.PageCount, ColumnID.PageCount),
			new ColTypeRelation(SystemColumn.HighestPage, ColumnID.HighestPage),
			new ColTypeRelation(SystemColumn.MimeType, ColumnID.MimeType),
			new ColTypeRelation(SystemColumn.Extension, ColumnID.Extension),
			new ColTypeRelation(SystemColumn.AccessRights, ColumnID.AccessRights),
			new ColTypeRelation(SystemColumn.HasChildFolders, ColumnID.HasChildFolders),
			new ColTypeRelation(SystemColumn.EntryType, ColumnID.EntryType),
			new ColTypeRelation(SystemColumn.Uuid, ColumnID.Uuid),
			new ColTypeRelation(SystemColumn.ElecFileSize, ColumnID.ElecFileSize),
			new ColTypeRelation(SystemColumn.IsIndexed, ColumnID.IsIndexed),
			new ColTypeRelation(SystemColumn.Tags, ColumnID.Tags),
			new ColTypeRelation(SystemColumn.HitCount, ColumnID.HitCount),
			new ColTypeRelation(SystemColumn.Color, ColumnID.Color),
			new ColTypeRelation(SystemColumn.Language, ColumnID.Language),
			new ColTypeRelation(SystemColumn.Version, ColumnID.Version),
			new ColTypeRelation(SystemColumn.IsLatestVersion, ColumnID.IsLatestVer),
			new ColTypeRelation(SystemColumn.EntryLinks, ColumnID.EntryLink),
			new ColTypeRelation(SystemColumn.CreatorSid, ColumnID.CreatorSid),
			new ColTypeRelation(SystemColumn.CreatorName, ColumnID.CreatorName),
			new ColTypeRelation(SystemColumn.OwnerSid, ColumnID.OwnerSid),
			new ColTypeRelation(SystemColumn.OwnerName, ColumnID.OwnerName),
			new ColTypeRelation(SystemColumn.PLockOwnerSid, ColumnID.PLockOwnerSid),
			new ColTypeRelation(SystemColumn.PLockOwnerName, ColumnID.PLockOwnerName),
			new ColTypeRelation(SystemColumn.PLockComment, ColumnID.PLockComment),
			new ColTypeRelation(SystemColumn.LockOwnerSid, ColumnID.LockOwnerSid),
			new ColTypeRelation(SystemColumn.LockOwnerName, ColumnID.LockOwnerName),
			new ColTypeRelation(SystemColumn.LockType, ColumnID.LockType),
			new ColTypeRelation(SystemColumn.IsNotIndexable, ColumnID.IsNotIndexable),
			new ColTypeRelation(SystemColumn.Comment, ColumnID.Comment),
			new ColTypeRelation(SystemColumn.RecordFolderId, ColumnID.RecordFolderId),
			new ColTypeRelation(SystemColumn.SeriesCode, ColumnID.SeriesCode),
			new ColTypeRelation(SystemColumn.CutoffCycle, ColumnID.CutoffCycle),
			new ColTypeRelation(SystemColumn.ReviewCycle, ColumnID.ReviewCycle),
			new ColTypeRelation(SystemColumn.LocationName, ColumnID.LocationName),
			new ColTypeRelation(SystemColumn.RetentionSchedule, ColumnID.RetentionSchedule),
			new ColTypeRelation(SystemColumn.CutoffCriterion, ColumnID.CutoffCriterion),
			new ColTypeRelation(SystemColumn.EventDate, ColumnID.EventDate),
			new ColTypeRelation(SystemColumn.CutoffDate, ColumnID.CutoffDate),
			new ColTypeRelation(SystemColumn.CutoffEligDate, ColumnID.CutoffEligDate),
			new ColTypeRelation(SystemColumn.LastReviewDate, ColumnID.LastReviewDate),
			new ColTypeRelation(SystemColumn.NextReviewDate, ColumnID.NextReviewDate),
			new ColTypeRelation(SystemColumn.IsFrozen, ColumnID.IsFrozen),
			new ColTypeRelation(SystemColumn.IsClosed, ColumnID.IsClosed),
			new ColTypeRelation(SystemColumn.IsCutoff, ColumnID.IsCutoff),
			new ColTypeRelation(SystemColumn.IsVital, ColumnID.IsVital),
			new ColTypeRelation(SystemColumn.DispositionType, ColumnID.DispositionType),
			new ColTypeRelation(SystemColumn.Location, ColumnID.Location),
			new ColTypeRelation(SystemColumn.DispositionAction, ColumnID.DispositionAction),
			new ColTypeRelation(SystemColumn.FilingDate, ColumnID.FilingDate),
			new ColTypeRelation(SystemColumn.FinalDispositionDate, ColumnID.FinalDispostionDate),
			new ColTypeRelation(SystemColumn.FilterExpression, ColumnID.FilterExpression),
			new ColTypeRelation(SystemColumn.DoesInheritFilter, ColumnID.InheritFilter),
			new ColTypeRelation(SystemColumn.ModifierName, ColumnID.ModifierName),
			new ColTypeRelation(SystemColumn.ModifierSid, ColumnID.ModifierSid),
			new ColTypeRelation(SystemColumn.FeatureRights, ColumnID.FeatureRights),
			new ColTypeRelation(SystemColumn.TotalDocSize, ColumnID.TotalDocSize),
			new ColTypeRelation(SystemColumn.RelevanceRanking, ColumnID.RelevanceRanking),
			new ColTypeRelation(SystemColumn.IsVersioned, ColumnID.IsVersioned),
			new ColTypeRelation(SystemColumn.IsCheckedOut, ColumnID.IsCheckedOut),
			new ColTypeRelation(SystemColumn.CheckedOutByName, ColumnID.CheckedOutByName),
			new ColTypeRelation(SystemColumn.CheckedOutBySid, ColumnID.CheckedOutBySid),
			new ColTypeRelation(SystemColumn.LatestRevision, ColumnID.LatestRevision),
			new ColTypeRelation(SystemColumn.ClassificationLevel, ColumnID.ClassificationLevel),
			new ColTypeRelation(SystemColumn.ClassificationLevelName, ColumnID.ClassificationLevelName),
			new ColTypeRelation(SystemColumn.IsAutoversionChildren, ColumnID.ForcedChildrenVersion),
			new ColTypeRelation(SystemColumn.EdocLastModified, ColumnID.EdocLastModified),
			new ColTypeRelation(SystemColumn.DocSignatureCount, ColumnID.DocSignatureCount),
			new ColTypeRelation(SystemColumn.IsDispositioned, ColumnID.IsDispositioned),
			new ColTypeRelation(SystemColumn.HasEdoc, ColumnID.HasEdoc),
            new ColTypeRelation(SystemColumn.HasImage, ColumnID.HasImage),
			new ColTypeRelation(SystemColumn.HasThumbnail, ColumnID.HasThumbnail),
			new ColTypeRelation(SystemColumn.HasLocation, ColumnID.HasLocation),
			new ColTypeRelation(SystemColumn.TemplateColor, ColumnID.TemplateColor),
			new ColTypeRelation(SystemColumn.CheckedOutBySid2, ColumnID.CheckedOutBySid2),
			new ColTypeRelation(SystemColumn.CheckedOutByName2, ColumnID.CheckedOutByName2),
		};

        /// <summary>  Type of the system column. </summary>
        private SystemColumn columnType;

        /// <summary>  The entry's template field name. </summary>
        private string fieldName;

        /// <summary>
        /// check if it's about a system column.
        /// </summary>
        public Boolean IsSystemColumn
        {
            // True exactly when fieldName is null, which includes an instance built by the string
            // constructor with a null argument. It is always the negation of IsFieldColumn.
            get { return this.fieldName == null; }
        }

        /// <summary>
        /// check if it's about a template field column.
        /// </summary>
        public Boolean IsFieldColumn
        {
            // True when the string constructor received a non-null name. Such instances compare by
            // name and sort before every system column.
            get { return this.fieldName != null; }
        }

        /// <summary>
        /// Gets the type of the column.
        /// </summary>
        public SystemColumn ColumnType
        {
            // For a field column this holds the enum's default value, because the string
            // constructor never sets it, so check IsSystemColumn before relying on it.
            get { return this.columnType; }
        }

        /// <summary>
        /// Gets the name of the template field.
        /// </summary>
        public string FieldName
        {
            // Null for system columns, and that null is the only thing that marks an instance as a
            // system column.
            get { return this.fieldName; }
        }

        /// <summary>  Initializes a new instance of the ColumnSpecifier class. </summary>
        /// <param name="columnType"> Type of the column. </param>
        public ColumnSpecifier(SystemColumn columnType)
        {
            // fieldName stays null, which makes this instance a system column.
            this.columnType = columnType;
        }

        /// <summary>  Initializes a new instance of the ColumnSpecifier class. </summary>
        /// <param name="fieldName"> Name of the template field. </param>
        public ColumnSpecifier(string fieldName)
        {
            // columnType keeps the enum's default value. A null argument therefore produces a
            // system column of that default type, not a field column, because the kind is decided
            // only by fieldName.
            this.fieldName = fieldName;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns> A hash code for the current <see cref="T:System.Object">Object</see>. </returns>
        public override Int32 GetHashCode()
        {
            // Hashes the same member that Equals compares for each kind, so equal instances get
            // equal hashes. A field column hashes its name with the default case-sensitive string
            // hash, and a system column hashes its enum value. A field column and a system column
            // can share a hash, and Equals then tells them apart.
            if (this.fieldName == null)
                return this.columnType.GetHashCode();
            else
                return this.fieldName.GetHashCode();
        }

        /// <summary>  Returns the string name of the column. </summary>
        /// <returns>
        /// A <see cref="T:System.String">String</see> that represents the current <see cref="object" />.
        /// </returns>
        public override string ToString()
        {
            // A field column returns its name unchanged. A system column returns its key from
            // ColumnToString, for example SystemColumn.CreationDate gives "column_created". A
            // value with no case in that switch gives an empty string.
            return this.fieldName ?? ColumnToString(this.columnType);
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object">Object</see> is equal to the current <see cref="T:System.Object">Object</see>.
        /// </summary>
        /// <param name="obj"> The <see cref="T:System.Object">Object</see> to compare with the current <see cref="T:System.Object">Object</see>. </param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object">Object</see> is equal to the current
        /// <see cref="T:System.Object">Object</see>; otherwise, false.
        /// </returns>
        public override Boolean Equals(Object obj)
        {
            // The as cast turns null and any object that is not a ColumnSpecifier into null, and
            // the typed Equals returns false for null.
            return this.Equals(obj as ColumnSpecifier);
        }

        #region various operators
        /// <summary>
        /// Operator form of value equality. Two null sides count as equal, and a single null side
        /// counts as unequal.
        /// </summary>
        public static Boolean operator ==(ColumnSpecifier lhs, ColumnSpecifier rhs)
        {
            // Handles both the same instance and two null sides in one check.
            if (Object.ReferenceEquals(lhs, rhs))
                return true;

            // The cast to Object makes this a reference test instead of a recursive call into this
            // operator. A null lhs with a non-null rhs ends here as unequal.
            if ((Object)lhs == null)
                return false;

            // rhs may still be null here, and Equals(ColumnSpecifier) returns false in that case.
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// Defined in terms of == so that the two operators always agree.
        /// </summary>
        public static Boolean operator !=(ColumnSpecifier lhs, ColumnSpecifier rhs)
        {
            return !(lhs == rhs);
        }
        #endregion

        #region interface, implement
        #region IComparable<ColumnSpecifier>
        /// <summary>
        /// Compares to other ColumnSpecifiers.
        /// </summary>
        /// <param name="other">
        /// A <see cref="ColumnSpecifier"/>
        /// </param>
        /// <returns>
        /// A <see cref="System.Int32"/>
        /// </returns>
        public Int32 CompareTo(ColumnSpecifier other)
        {
            // Expects a non-null other, because its properties are read without a check. When the
            // two kinds differ, the last branch makes a system column compare greater, so in an
            // ascending sort every field column comes before every system column.
            if (this.IsSystemColumn && other.IsSystemColumn)
            {
                // The enum comparison uses the numeric values assigned in SystemColumn, so the
                // order follows those numbers and not the column names or keys.
                if (this.columnType > other.columnType)
                    return 1;
                else if (this.columnType == other.columnType)
                    return 0;
                else
                    return -1;
            }
            else if (this.IsFieldColumn && other.IsFieldColumn)
            {
                // The comparison is ordinal and ignores case, so "Invoice" and "invoice" compare
                // as 0 and "Amount" sorts before "date". The result is negative, zero or positive,
                // and is not limited to -1 and 1 as in the system branch.
                return String.Compare(this.fieldName, other.fieldName, StringComparison.OrdinalIgnoreCase);
            }
            else if (this.IsSystemColumn)
                return 1;
            else
                return -1;
        }
        #endregion

        #region IComparable
        /// <summary>
        /// Compares to any other object.
        /// </summary>
        /// <param name="obj">
        /// A <see cref="System.Object"/>
        /// </param>
        /// <returns>
        /// A <see cref="System.Int32"/>
        /// </returns>
        public Int32 CompareTo(Object obj)
        {
            // The as cast turns both null and an object of another type into null.
            ColumnSpecifier specifier = obj as ColumnSpecifier;
            // This == is the overloaded operator, and with a null specifier it takes the
            // ReferenceEquals branch and returns true. As a result, a null argument and a
            // wrong-typed argument both throw ArgumentException.
            if (specifier == null)
                throw new ArgumentException("Object is not a ColumnSpecifier.");
            // Delegates to the typed overload so that both CompareTo methods order instances the
            // same way.
            return this.CompareTo(specifier);
        }
        #endregion

        #region IEquatable<ColumnSpecifier>
        /// <summary>
        /// Compares to other ColumnSpecifiers.
        /// </summary>
        /// <param name="other">
        /// A <see cref="ColumnSpecifier"/>
        /// </param>
        /// <returns>
        /// A <see cref="System.Boolean"/>
        /// </returns>
        public Boolean Equals(ColumnSpecifier other)
        {
            // The cast keeps this a plain reference test instead of going through the overloaded
            // == operator, which itself calls this method.
            if ((Object)other == null)
                return false;

            // Both instances must be the same kind of column. Field names use ordinal,
            // case-sensitive string equality, matching the string hash used in GetHashCode.
            if (!this.IsFieldColumn)
                return other.IsSystemColumn && this.columnType == other.columnType;
            else
                return this.fieldName == other.fieldName;
        }
        #endregion
        #endregion
        #region private
        /// <summary>
        /// Converts a SystemColumn to a column name.
        /// </summary>
        /// <param name="columType">
        ///  A <see cref="SystemColumn"/>
        /// </param>
        /// <returns>
        /// A <see cref="System.String"/>
        /// </returns>
        internal static String ColumnToString(SystemColumn columType)
        {
            // Maps each system column to a fixed key string. The keys do not always echo the enum
            // names: for example, TemplateName gives "column_propset", PageCount gives
            // "column_numpages" and IsVersioned gives "column_version_controlled". Read the keys
            // from the cases, not from the names. ToString calls this for system columns.
            switch (columType)
            {
                case SystemColumn.Id:
                    return "column_id";
                case SystemColumn.ParentId:
                    return "column_parentid";
                case SystemColumn.LinkTo:
                    return "column_linkto";
                case SystemColumn.LinkType:
                    return "column_linktype";
                case SystemColumn.Name:
                    return "column_name";
                case SystemColumn.DisplayName:
                    return "column_displayname";
                case SystemColumn.Path:
                    return "column_path";
                case SystemColumn.TemplateName:
                    return "column_propset";
                case SystemColumn.TemplateId:
                    return "column_propsetid";
                case SystemColumn.VolumeName:
                    return "column_volume";
                case SystemColumn.VolumeId:
                    return "column_volumeid";
                case SystemColumn.OcrPageCount:
                    return "column_ocred";
                case SystemColumn.Flags:
                    return "column_flags";
                case SystemColumn.CreationDate:
                    return "column_created";
                case SystemColumn.LastModified:
                    return "column_modified";
                case SystemColumn.PageCount:
                    return "column_numpages";
                case SystemColumn.HighestPage:
                    return "column_highestpage";
                case SystemColumn.MimeType:
                    return "column_mimetype";
                case SystemColumn.Extension:
                    return "column_extension";
                case SystemColumn.AccessRights:
                    return "column_permissions";
                case SystemColumn.FeatureRights:
                    return "column_feature_rights";
                case SystemColumn.HasChildFolders:
                    return "column_haschildfolders";
                case SystemColumn.EntryType:
                    return "column_entrytype";
                case SystemColumn.Uuid:
                    return "column_uuid";
                case SystemColumn.ElecFileSize:
                    return "column_elecsize";
                case SystemColumn.IsIndexed:
                    return "column_isindexed";
                case SystemColumn.Tags:
                    return "column_tags";
                case SystemColumn.HitCount:
                    return "column_hitcount";
                case SystemColumn.Color:
                    return "column_color";
                case SystemColumn.Language:
                    return "column_language";
                case SystemColumn.Version:
                    return "column_version";
                case SystemColumn.IsLatestVersion:
                    return "column_islatest";
                case SystemColumn.EntryLinks:
                    return "column_doclink";
                case SystemColumn.CreatorSid:
                    return "column_creator_sid";
                case SystemColumn.CreatorName:
                    return "column_creator_name";
                case SystemColumn.OwnerSid:
                    return "column_owner_sid";
                case SystemColumn.OwnerName:
                    return "column_owner_name";
                case SystemColumn.PLockOwnerSid:
                    return "column_plock_owner_sid";
                case SystemColumn.PLockOwnerName:
                    return "column_plock_owner_name";
                case SystemColumn.PLockComment:
                    return "column_plock_comment";
                case SystemColumn.LockOwnerName:
                    return "column_lock_owner_name";
                case SystemColumn.LockOwnerSid:
                    return "column_lock_owner_sid";
                case SystemColumn.LockType:
                    return "column_lock_type";
                case SystemColumn.IsNotIndexable:
                    return "column_notindexable";
                case SystemColumn.Comment:
                    return "column_comment";
                case SystemColumn.RecordFolderId:
                    return "column_record_folder_id";
                case SystemColumn.SeriesCode:
                    return "column_series_code";
                case SystemColumn.CutoffCycle:
                    return "column_cutoff_cycle";
                case SystemColumn.ReviewCycle:
                    return "column_review_cycle";
                case SystemColumn.LocationName:
                    return "column_location_name";
                case SystemColumn.RetentionSchedule:
                    return "column_retention_schedule";
                case SystemColumn.CutoffCriterion:
                    return "column_cutoff_criterion";
                case SystemColumn.EventDate:
                    return "column_event_date";
                case SystemColumn.CutoffDate:
                    return "column_cutoff_date";
                case SystemColumn.CutoffEligDate:
                    return "column_cutoff_elig";
                case SystemColumn.LastReviewDate:
                    return "column_last_review_date";
                case SystemColumn.NextReviewDate:
                    return "column_next_review_date";
                case SystemColumn.IsFrozen:
                    return "column_is_frozen";
                case SystemColumn.IsClosed:
                    return "column_is_closed";
                case SystemColumn.IsCutoff:
                    return "column_is_cutoff";
                case SystemColumn.IsVital:
                    return "column_is_vital";
                case SystemColumn.DispositionType:
                    return "column_disp_type";
                case SystemColumn.Location:
                    return "column_location";
                case SystemColumn.DispositionAction:
                    return "column_disp_action";
                case SystemColumn.FilingDate:
                    return "column_filing_date";
                case SystemColumn.FinalDispositionDate:
                    return "column_final_date";
                case SystemColumn.FilterExpression:
                    return "column_filterexpr";
                case SystemColumn.DoesInheritFilter:
                    return "column_inheritfilter";
                case SystemColumn.ModifierSid:
                    return "column_modifier_sid";
                case SystemColumn.ModifierName:
                    return "column_modifier_name";
                case SystemColumn.TotalDocSize:
                    return "column_total_doc_size";
                case SystemColumn.RelevanceRanking:
                    return "column_relevance_ranking";
                case SystemColumn.IsVersioned:
                    return "column_version_controlled";
                case SystemColumn.IsCheckedOut:
                    return "column_checked_out";
                case SystemColumn.CheckedOutByName:
                    return "column_checked_out_by_name";
                case SystemColumn.CheckedOutBySid:
                    return "column_checked_out_by_sid";
                case SystemColumn.LatestRevision:
                    return "column_maxrev";
                case SystemColumn.ClassificationLevel:
                    return "column_classlevel";
                case SystemColumn.ClassificationLevelName:
                    return "column_classlevel_name";
                case SystemColumn.IsAutoversionChildren:
                    return "column_forcedvercontrol";
                case SystemColumn.EdocLastModified:
                    return "column_edoclastmod";
                case SystemColumn.DocSignatureCount:
                // DocSignatureCount and HasSignature fall through to the same key. ToString
                // therefore prints them identically, while Equals, GetHashCode and CompareTo still
                // tell them apart by enum value.
                case SystemColumn.HasSignature:
                    return "column_doc_sig_count";
                case SystemColumn.ETag:
                    return "column_etag";
                case SystemColumn.IsDispositioned:
                    return "column_is_dispositioned";
                case SystemColumn.HasEdoc:
                    return "column_has_edoc";
                case SystemColumn.HasText:
                    return "column_has_text";
                case SystemColumn.HasImage:
                    return "column_has_image";
                case SystemColumn.HasLocation:
                    return "column_has_loc";
                case SystemColumn.HasThumbnail:
                    return "column_has_thmb";
                case SystemColumn.TemplateColor:
                    return "column_propset_color";
                case SystemColumn.CheckedOutByName2:
                    return "column_checked_out_by_name2";
                case SystemColumn.CheckedOutBySid2:
                    return "column_checked_out_by_sid2";
                // SystemColumn.None and any value without a case above end up here.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Converts a ColumnID to its SystemColumn by scanning colTypeRelations in order, so a
        /// lookup takes up to one comparison per row. For example, ColumnID.CreatedDate yields
        /// SystemColumn.CreationDate, and ColumnID.Property yields SystemColumn.None.
        /// </summary>
        internal static SystemColumn ColumnIdToSystemColumn(ColumnID id)
        {
            // Rows are checked in table order, and the loop returns at the first match.
            foreach (ColTypeRelation coltype in colTypeRelations)
            {
                // A match on columnId alone is enough, since each row's column is returned as it
                // stands.
                if (coltype.columnId == id)
                    return coltype.column;
            }
            // Fallback for an ID with no row. It returns the same value that the explicit Property
            // row maps to.
            return SystemColumn.None;
        }
        #endregion
    }
}
