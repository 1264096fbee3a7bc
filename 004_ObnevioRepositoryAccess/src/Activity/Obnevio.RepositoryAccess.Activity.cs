/*
 * Parses two kinds of activity records from the attributes of an enschange element in the cr
 * namespace: a field-value change and a document move between volumes. Each FromXml expects the
 * reader to sit on that element and walks its attributes once, filling the matching read-only
 * properties. Attributes it does not recognise are skipped, and a property whose attribute is
 * absent keeps its default. Paths pass through ProtocolUtil.ToUserPath before being stored.
 * Numbers and GUIDs go through XmlConvert, so a malformed value throws a FormatException and stops
 * the parse partway, with earlier attributes already applied.
 */
namespace Obnevio.RepositoryAccess.Activity {
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Principal;
    using System.Xml;
    using System.Xml.Serialization;
    using Obnevio.RepositoryAccess;
    using Obnevio.HttpClient;
    
    public sealed class SetFieldValueActivity : ActivityRecord {
        
        public int EntryId {
            get;
            private set;
        }
        
        public string EntryPath {
            get;
            private set;
        }
        
        public System.Guid EntryUuid {
            get;
            private set;
        }
        
        public int FieldId {
            get;
            private set;
        }
        
        public string FieldName {
            get;
            private set;
        }
        
        public EntryType EntryType {
            get;
            private set;
        }
        
        /// <summary>
        /// Returns without touching any property when the reader is not on an enschange element of
        /// this namespace, or when that element has no attributes, so a mismatched node yields a
        /// record with default values rather than an error. After the loop the reader is left on
        /// the last attribute, not back on the element, because MoveToNextAttribute leaves the
        /// position unchanged when it returns false.
        /// </summary>
        internal override void FromXml(XmlReader reader) {
            if (((reader.LocalName != "enschange") 
                        || (reader.NamespaceURI != "http://obnevio.com/namespaces/cr/"))) {
                return;
            }
            if ((reader.MoveToFirstAttribute() == false)) {
                return;
            }
            do {
                if ((reader.LocalName == "uuid")) {
                    this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                }
                else {
                    if ((reader.LocalName == "path")) {
                        // The stored path is the converted user path, not the raw attribute text.
                        this.EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                    }
                    else {
                        if ((reader.LocalName == "tocid")) {
                            this.EntryId = XmlConvert.ToInt32(reader.Value);
                        }
                        else {
                            if ((reader.LocalName == "propid")) {
                                this.FieldId = XmlConvert.ToInt32(reader.Value);
                            }
                            else {
                                if ((reader.LocalName == "propname")) {
                                    this.FieldName = reader.Value;
                                }
                                else {
                                    if ((reader.LocalName == "etype")) {
                                        // etype is read as an integer and cast straight to
                                        // EntryType without checking that the number names a
                                        // defined member; when the attribute is absent EntryType
                                        // stays at its default value.
                                        this.EntryType = ((EntryType)(XmlConvert.ToInt32(reader.Value)));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            while ((reader.MoveToNextAttribute() == true));
        }
    }
    
    public sealed class MigrateDocumentActivity : ActivityRecord {
        
        public string EntryPath {
            get;
            private set;
        }
        
        public int EntryId {
            get;
            private set;
        }
        
        public System.Guid EntryUuid {
            get;
            private set;
        }
        
        public int SourceVolumeId {
            get;
            private set;
        }
        
        public int DestinationVolumeId {
            get;
            private set;
        }
        
        public string SourceVolumeName {
            get;
            private set;
        }
        
        public string DestinationVolumeName {
            get;
            private set;
        }
        
        public EntryType EntryType {
            get;
            private set;
        }
        
        /// <summary>
        /// Uses the same attribute loop as SetFieldValueActivity, with srcvolid/destvolid giving
        /// the volume ids and srcvol/destvol the volume names. The same early returns apply, and
        /// they come before the Document default is set, so a mismatched element leaves even
        /// EntryType at its default.
        /// </summary>
        internal override void FromXml(XmlReader reader) {
            if (((reader.LocalName != "enschange") 
                        || (reader.NamespaceURI != "http://obnevio.com/namespaces/cr/"))) {
                return;
            }
            if ((reader.MoveToFirstAttribute() == false)) {
                return;
            }
            // Set before the loop so that a record with no etype attribute reports Document; an
            // etype attribute overwrites it wherever it appears among the attributes.
            this.EntryType = Obnevio.RepositoryAccess.EntryType.Document;
            do {
                if ((reader.LocalName == "uuid")) {
                    this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                }
                else {
                    if ((reader.LocalName == "path")) {
                        this.EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                    }
                    else {
                        if ((reader.LocalName == "tocid")) {
                            this.EntryId = XmlConvert.ToInt32(reader.Value);
                        }
                        else {
                            if ((reader.LocalName == "srcvolid")) {
                                this.SourceVolumeId = XmlConvert.ToInt32(reader.Value);
                            }
                            else {
                                if ((reader.LocalName == "destvolid")) {
                                    this.DestinationVolumeId = XmlConvert.ToInt32(reader.Value);
                                }
                                else {
                                    if ((reader.LocalName == "srcvol")) {
                                        this.SourceVolumeName = reader.Value;
                                    }
                                    else {
                                        if ((reader.LocalName == "destvol")) {
                                            this.DestinationVolumeName = reader.Value;
                                        }
                                        else {
                                            if ((reader.LocalName == "etype")) {
                                                this.EntryType = ((EntryType)(XmlConvert.ToInt32(reader.Value)));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            while ((reader.MoveToNextAttribute() == true));
        }
    }
}
