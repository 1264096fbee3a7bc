using System;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.Security.Principal;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a note annotation on a page.
    /// </summary>
    [Serializable]
    public class NoteAnnotation : AnnotationBase
    {
        /// <summary>
        /// The top-left corner of the note annotation.
        /// </summary>
        public Common.LfPoint Position
        {
            get { return position; }
            set
            {
                if (value != position)
                {
                    position = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// The background color of the note annotation.
        /// </summary>
        public Common.LfColor Color
        {
            get { return color; }
            set
            {
                // Clear the alpha part to ensure that the color is correct
                Common.LfColor c = value.BaseColor;
                // The new color is compared after the alpha part is stripped, so colors that
                // differ only in alpha do not mark the note modified.
                if (c != color)
                {
                    color = c;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// The text of this note annotation.
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                // Null text is rejected, so text is never null; an empty string is still allowed.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != text)
                {
                    text = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// A bool value indicating whether this note annotation should keep
        /// revision history.
        /// </summary>
        public bool KeepHistory
        {
            get { return keepHistory; }
            set
            {
                if (value != keepHistory)
                {
                    keepHistory = value;
                    SetModified();
                }
            }
        }

        #region fields

        private Common.LfPoint position;

        private Common.LfColor color = Common.LfColor.YELLOW;

        private string text = "";

        private bool keepHistory = false;

        private List<NoteHistoryRecord> histories = new List<NoteHistoryRecord>();
        #endregion fields

        /// <summary>
        /// Construct a new note annotation object.
        /// </summary>
        public NoteAnnotation()
        {
            this.AnnotationType = AnnotationType.Note;
        }

        /// <summary>
        /// Construct a new note annotation object.
        /// </summary>
        /// <param name="entryId">The entry ID.</param>
        /// <param name="pageId">The image page number.</param>
        /// <param name="session">The session associated with the note annotation.</param>
        public NoteAnnotation(int entryId, long pageId, Session session)
            : base(entryId, pageId, session)
        {
            this.AnnotationType = AnnotationType.Note;
        }

        /// <summary>
        /// Gets all note history of the note annotation object.
        /// </summary>
        /// <returns>A read-only list of the note's history records.</returns>
        public IList<NoteHistoryRecord> GetHistory()
        {
            HttpUrl uri = Entry.GetUri(this.EntryId, this.Version);
            uri.InsertQuery("ann", ItemId);
            // Queries are added in a fixed order: annotation ID, l=1, op=history, and the page ID.
            uri.InsertQuery("l", 1);
            uri.InsertQuery("op", "history");
            uri.InsertQuery("pgid", PageId);
            return GetHistoryFromServer(uri, LockToken);
        }

        /// <summary>
        /// Refreshes the name and other properties of this note annotation.
        /// Note that the note annotation must be locked in advance using
        /// <see cref="EntryAnnotations.AcquireLock()"/> method.
        /// </summary>
        /// <param name="keepChanges">true if do not update the SDK client's note annotation
        /// properties that were changed by the client in advance, or false to undo all changes
        /// on the client's note annotation properties in advance.</param>
        /// <exception cref="NoConnectionException">This
        /// note annotation is not connected to a repository.</exception>
        /// <exception cref="InvalidOperationException">The note annotation
        /// has not been assigned an annotation ID or a page ID.</exception>
        public override void Refresh(bool keepChanges)
        {
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // Refresh the base class first
            base.Refresh(keepChanges);

            AnnotationBase newBase = Annotation.GetInfo(this.EntryId, PageId, ItemId, Session);

            if (newBase.AnnotationType != AnnotationType.Note)
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            if (!keepChanges)
            {
                // Discarding changes clears isModified and WillDelete before CopyFrom, so CopyFrom
                // then takes the server's values.
                isModified = WillDelete = false;
            }

            CopyFrom(newBase);
            // Pending state is cleared only when nothing local is waiting to be written or
            // deleted.
            if (!WillDelete && !IsModified)
            {
                ClearPending();
            }
        }

        protected internal override void CopyFrom(AnnotationBase src)
        {
            NoteAnnotation note = src as NoteAnnotation;
            if (note != null)
            {
                // Modified local values are kept; only an unmodified note takes the server's
                // position, color, text and keepHistory.
                if (!IsModified)
                {
                    position = note.position;
                    color = note.color;
                    text = note.text;
                    keepHistory = note.keepHistory;
                }
            }
            base.CopyFrom(src);
        }

        internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteAttributes(writer, lfVer);
            writer.WriteAttributeString("x", position.X.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y", position.Y.ToString(CultureInfo.InvariantCulture));
            // The color is written as BGR text to match the COLORREF layout that FromXml reads.
            writer.WriteAttributeString("color", ProtocolUtil.BgrStringFromColor(color));
            writer.WriteAttributeString("keephist", keepHistory ? "T" : "F");
        }

        internal override void WriteElements(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteElements(writer, lfVer);
            writer.WriteElementString("text", "http://obnevio.com/namespaces/cr/", text);
        }

        internal override void FromXml(XmlReader reader)
        {
            if (!reader.MoveToFirstAttribute())
            {
                return;
            }
            do
            {
                // FromAttribute sees every attribute, then the note-specific ones are read as
                // well.
                FromAttribute(reader);
                if (reader.LocalName == "keephist")
                {
                    // keephist is true for "T" or "1"; anything else, including "F", is false.
                    keepHistory = (reader.Value == "T" || reader.Value == "1");
                }
                else if (reader.LocalName == "x")
                {
                    position.X = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "y")
                {
                    position.Y = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "text")
                {
                    text = reader.Value;
                }
                else if (reader.LocalName == "color")
                {
                    // Cannot use LfColor.FromTicks here as COLORREF
                    // contains only RGB information
                    color = Common.LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
                }
            } while (reader.MoveToNextAttribute());
        }

        private IList<NoteHistoryRecord> GetHistoryFromServer(HttpUrl url, string lockToken)
        {
            // The list is shared between calls: each call clears it and fills it again, so
            // read-only views returned earlier change with it.
            histories.Clear();
            using (HttpRequest request = Session.CreateRequest(url))
            {
                if (!string.IsNullOrEmpty(lockToken))
                {
                    request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
                }
                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    // An empty 200 response is treated as malformed, not as an empty history.
                    if (response.ContentLength == 0)
                    {
                        // Must be valid XML if not empty
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    while (reader.ReadToFollowing("revision", "http://obnevio.com/namespaces/cr/"))
                    {
                        NoteHistoryRecord his = new NoteHistoryRecord();

                        his.Text = reader.GetAttribute("text");
                        string sid = reader.GetAttribute("sid");
                        if (!string.IsNullOrEmpty(sid))
                        {
                            his.User = new SecurityIdentifier(sid);
                        }
                        string time = reader.GetAttribute("timestamp");
                        // A timestamp without a zone gets " GMT" appended, so it is parsed as UTC
                        // and then turned into session-local time. A missing timestamp attribute
                        // throws here.
                        if (!time.EndsWith("GMT"))
                            time = time + " GMT";

                        his.ModificationDate = Session.GetSessionLocale().ToLocalTime(DateTime.Parse(time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal));

                        histories.Add(his);
                    }
                }
            }
            return histories.AsReadOnly();
        }
    }
}
