using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Obnevio.RepositoryAccess.Activity;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents an annotation that has multiple points, such as a freehand or highlight.
    /// </summary>
    [Serializable()]
    public abstract class MultipointAnnotation : AnnotationBase
    {
        private List<LfPoint> points = new List<LfPoint>(16);
        private LfColor color = LfColor.BLACK;
        /// <summary>
        /// A new annotation has no fill until one is read from the server.
        /// </summary>
        internal LfColor fillColor_ = LfColor.TRANSPARENT;
        private int thickness = 1;
        private int opacity = 100;
        internal LineStyle style_;
        internal FillStyle fillStyle_;

        /// <summary>
        /// Gets or sets the annotation's visible color. Only base colors will be used.
        /// </summary>
        public LfColor Color
        {
            get { return this.color; }
            set
            {
                // Only the base colour is stored and compared, so assigning a variant of the
                // current base colour does not mark the annotation modified.
                LfColor bc = value.BaseColor;
                if (bc != this.color)
                {
                    this.color = value.BaseColor;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the annotation's thickness.
        /// </summary>
        public int Thickness
        {
            get { return this.thickness; }
            set
            {
                // Equality is checked before validation, so assigning the current value never
                // throws.
                if (value != this.thickness)
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value");

                    this.thickness = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the annotation's opacity as a percent.
        /// </summary>
        public int Opacity
        {
            get { return this.opacity; }
            set
            {
                // As with Thickness, reassigning the current value skips the range check.
                if (value != this.opacity)
                {
                    if (value < 0 || value > 100)
                        throw new ArgumentOutOfRangeException("value");

                    this.opacity = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets the number of points in the collection.
        /// </summary>
        public int PointCount
        {
            get { return this.points.Count; }
        }

        /// <summary>
        /// Gets a read-only collection of points in this multipoint annotation.
        /// </summary>
        public IList<LfPoint> Points
        {
            // A read-only view, so every change has to go through the methods below, which call
            // SetModified.
            get { return this.points.AsReadOnly(); }
        }

        internal MultipointAnnotation() : base() {}

        internal MultipointAnnotation(int entryId, long pageId, Session session) : base(entryId, pageId, session) {}

        /// <summary>
        /// Returns a point at the specified index.
        /// </summary>
        public LfPoint GetPointAt(int index)
        {
            if (index < 0 || index > this.points.Count)
                throw new ArgumentOutOfRangeException("index");

            return this.points[index];
        }

        /// <summary>
        /// Modifies the point at the specified index.
        /// </summary>
        public void SetPointAt(int index, LfPoint pt)
        {
            if (index < 0 || index > this.points.Count)
                throw new ArgumentOutOfRangeException("index");

            this.points[index] = pt;
            this.SetModified();
        }

        /// <summary>
        /// Returns the zero-based index of the first occurrence of the specified point.
        /// </summary>
        public int IndexOfPoint(LfPoint pt)
        {
            return this.points.IndexOf(pt);
        }

        /// <summary>
        /// Returns the zero-based index of the first occurrence of the specified point,
        /// starting at the specified index.
        /// </summary>
        public int IndexOfPoint(LfPoint pt, int index)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");

            return this.points.IndexOf(pt, index);
        }

        /// <summary>
        /// Adds a break to the end of the collection.
        /// </summary>
        public void AddBreak()
        {
            // A break is stored as an ordinary point, LfPoint.Break, and is counted in PointCount.
            AddPoint(LfPoint.Break);
        }
        
        /// <summary>
        /// Adds a point to the end of the collection.
        /// </summary>
        public void AddPoint(LfPoint pt)
        {
            this.points.Add(pt);
            this.SetModified();
        }

        /// <summary>
        /// Add a sequence of points to the end of the collection.
        /// </summary>
        public void AddPoints(IEnumerable<LfPoint> pts)
        {
            if (pts == null)
                throw new ArgumentNullException("pts");

            // The annotation is marked modified even when pts is empty.
            this.points.AddRange(pts);
            this.SetModified();
        }

        /// <summary>
        /// Inserts a point at the given index.
        /// </summary>
        public void InsertPoint(int index, LfPoint pt)
        {
            // Only the lower bound is checked here; an index past the end is rejected by
            // List.Insert.
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");

            this.points.Insert(index, pt);
            this.SetModified();
        }

        /// <summary>
        /// Inserts a number of points at the given index.
        /// </summary>
        public void InsertPoints(int index, IEnumerable<LfPoint> pts)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");

            // List.InsertRange rejects a null pts and an index past the end.
            this.points.InsertRange(index, pts);
            this.SetModified();
        }

        /// <summary>
        /// Removes the first occurrence of the given point from the collection.
        /// </summary>
        public bool RemovePoint(LfPoint pt)
        {
            // The annotation is marked modified only when a point was actually removed.
            if (this.points.Remove(pt))
            {
                this.SetModified();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the point at the given index from the collection.
        /// </summary>
        public void RemovePointAt(int index)
        {
            if (index < 0 || index > this.points.Count)
                throw new ArgumentOutOfRangeException("index");

            this.points.RemoveAt(index);
            this.SetModified();
        }

        /// <summary>
        /// Removes all the points in the collection in the given range.
        /// </summary>
        public void RemovePoints(int index, int count)
        {
            if (index < 0 || index > this.points.Count)
                throw new ArgumentOutOfRangeException("index");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            // List.RemoveRange throws when index plus count runs past the end.
            this.points.RemoveRange(index, count);
            this.SetModified();
        }

        /// <summary>
        /// Removes all the points from the collection.
        /// </summary>
        public void ClearPoints()
        {
            // Clearing an already empty collection does not mark the annotation modified.
            if (this.points.Count > 0)
            {
                this.points.Clear();
                this.SetModified();
            }
        }

        /// <summary>
        /// Refreshes the contents of the object with the data from the server, optionally keeping
        /// local changes if so desired. Not allowed if the IsNew property is true.
        /// </summary>
        /// <param name="keepChanges">true to keep local changes; false to discard them.</param>
        /// <exception cref="RepositoryAccess.NoConnectionException">No session is providing a connection.</exception>
        /// <exception cref="System.InvalidOperationException">The object has not yet been associated with a repository.</exception>
        public override void Refresh(bool keepChanges)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            base.Refresh(keepChanges);

            // Unlike the bitmap case there is no type check; CopyFrom simply skips the multipoint
            // fields when the server object is another type.
            AnnotationBase info = Annotation.GetInfo(this.EntryId, this.PageId, this.ItemId, Session);

            // Clearing the flags lets CopyFrom overwrite the local values when changes are being
            // discarded.
            if (!keepChanges)
                this.isModified = this.WillDelete = false;

            this.CopyFrom(info);
            
            if (!this.WillDelete && !this.IsModified)
                ClearPending();
        }

        /// <summary>
        /// Copies property values from another object.
        /// </summary>
        /// <param name="serverObj">The source object to copy property values from.</param>
        protected internal override void CopyFrom(AnnotationBase serverObj)
        {
            if (serverObj is MultipointAnnotation)
            {
                MultipointAnnotation ann = (MultipointAnnotation)serverObj;
                if (!this.IsModified)
                {
                    this.color = ann.color;
                    this.thickness = ann.thickness;
                    this.opacity = ann.opacity;
                    // The point list instance is shared with serverObj, not copied.
                    this.points = ann.points;
                    this.style_ = ann.style_;
                    this.fillColor_ = ann.fillColor_;
                    this.fillStyle_ = ann.fillStyle_;
                }
            }
            base.CopyFrom(serverObj);
        }
        internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteAttributes(writer, lfVer);
            writer.WriteAttributeString("opacity", this.opacity.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("thickness", this.thickness.ToString(CultureInfo.InvariantCulture));
            // Colours are written in BGR order, matching the FromBgr parsing in FromXml.
            writer.WriteAttributeString("color", ProtocolUtil.BgrStringFromColor(this.color));
            writer.WriteAttributeString("fillcolor", ProtocolUtil.BgrStringFromColor(this.fillColor_));
            writer.WriteAttributeString("linestyle", ((int)this.style_).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("fillstyle", XmlConvert.ToString((int)this.fillStyle_));
        }

        internal override void WriteElements(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteElements(writer, lfVer);
            writer.WriteStartElement("points", XmlUtil.LfNamespace);
            for (int i = 0; i < this.points.Count; i++)
            {
                writer.WriteStartElement("pt", XmlUtil.LfNamespace);
                writer.WriteAttributeString("x", this.points[i].X.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("y", this.points[i].Y.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        internal override void FromXml(XmlReader reader)
        {
            // The points are cleared first so that reading into an existing object replaces its
            // points instead of appending to them.
            points.Clear();
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    FromAttribute(reader);
                    if (reader.LocalName == "opacity")
                        this.opacity = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "color")
                        this.color = LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
                    else if (reader.LocalName == "thickness")
                        this.thickness = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "linestyle")
                        this.style_ = (LineStyle)XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "fillcolor")
                    {
                        Int32 fillc = Convert.ToInt32(reader.Value, 16);
                        // A hexadecimal value of -1 (for example "FFFFFFFF", which Convert.ToInt32
                        // with base 16 reads as -1) means no fill and maps to TRANSPARENT.
                        this.fillColor_ = (fillc == -1) ? LfColor.TRANSPARENT : LfColor.FromBgr(fillc);
                    }
                    else if (reader.LocalName == "fillstyle")
                        this.fillStyle_ = (FillStyle)XmlConvert.ToInt32(reader.Value);
                }
                while (reader.MoveToNextAttribute());
            }
            // Nodes are skipped until the points element; an empty points element leaves the list
            // empty.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "points")
                {
                    if (reader.IsEmptyElement)
                        return;

                    while (reader.Read())
                    {
                        // Reading stops at the matching end tag, leaving the reader positioned on
                        // it.
                        if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "points")
                            return;

                        // Nodes other than pt elements inside points are ignored; each pt element
                        // needs both an x and a y attribute.
                        if (reader.LocalName == "pt" && reader.NamespaceURI == XmlUtil.LfNamespace)
                            points.Add(new LfPoint(XmlConvert.ToInt32(reader.GetAttribute("x")), XmlConvert.ToInt32(reader.GetAttribute("y"))));
                    }
                }
            }
        }
    }
}
