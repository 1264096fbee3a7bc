using System;
using System.Xml;
using System.Globalization;

using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess;

/// <summary>
/// The Annotation class represents a wrapper for annotations that can be placed on documents stored in the Obnevio repository.
/// </summary>
[Serializable]
public class CalloutAnnotation : AnnotationBase
{
    #region Members

    LfRectangle boxCoordinates;
    LfPoint focusPosition;
    /// <summary>
    /// These defaults remain in place for any attribute a server response leaves out.
    /// </summary>
    LfColor fillColor = LfColor.YELLOW;
    LfColor borderColor = LfColor.BLACK;
    LineStyle borderStyle;
    int borderThickness = 1;
    LineEndingStyle focusStyle;
    TextDirection direction;
    int opacity = 100;
    int textSize = 12;
    string text = "";

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the rectangular coordinates of the text box.
    /// </summary>
    public LfRectangle BoxCoordinates
    {
        get => boxCoordinates;

        set
        {
            if (value != boxCoordinates)
            {
                boxCoordinates = value;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the focus position of the callout.
    /// </summary>
    public LfPoint FocusPosition
    {
        get => focusPosition;

        set
        {
            if (value != focusPosition)
            {
                focusPosition = value;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the fill color of the annotation
    /// </summary>
    public new LfColor FillColor
    {
        get => fillColor;

        set
        {
            // Transparent is stored as given. Any other color is reduced to its BaseColor first,
            // so two colors with the same base do not count as a change.
            if (value == LfColor.TRANSPARENT)
            {
                if (fillColor == value)
                    return;
                fillColor = value;
            }
            else if (value.BaseColor != fillColor)
                fillColor = value.BaseColor;
            else
                return;

            SetModified();
        }
    }

    /// <summary>
    /// Gets or sets the border color of the annotation
    /// </summary>
    public new LfColor BorderColor
    {
        get => borderColor;

        set
        {
            if (value.BaseColor != borderColor)
            {
                borderColor = value.BaseColor;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the border style of the annotation
    /// </summary>
    public new LineStyle BorderStyle
    {
        get => borderStyle;

        set
        {
            if (value != borderStyle)
            {
                borderStyle = value;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the border thickness
    /// </summary>
    public new int BorderThickness
    {
        get => borderThickness;

        set
        {
            if (value != borderThickness)
            {
                // The range check runs only when the value differs, so setting the current value
                // never throws.
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                borderThickness = value;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the focus style of the annotation
    /// </summary>
    public LineEndingStyle FocusStyle
    {
        get => focusStyle;

        set
        {
            if (value != focusStyle)
            {
                focusStyle = value;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the opacity of the annotation
    /// </summary>
    public new int Opacity
    {
        get => opacity;

        set
        {
            if (value != opacity)
            {
                // Opacity is a percentage from 0 to 100 inclusive.
                if (value < 0 || value > 100)
                    throw new ArgumentOutOfRangeException(nameof(value));

                opacity = value;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the text size of the annotation
    /// </summary>
    public int TextSize
    {
        get => textSize;

        set
        {
            if (value != textSize)
            {
                // Text size must be at least 1, since zero or a negative size is rejected.
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(value));

                textSize = value;

                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the text for the annotation
    /// </summary>
    public string Text
    {
        get => text;

        set
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (value != text)
            {
                text = value;
                SetModified();
            }
        }
    }

    /// <summary>
    /// Gets or sets the text direction of the annotation
    /// </summary>
    public TextDirection Direction
    {
        get => direction;

        set
        {
            if (value != direction)
            {
                direction = value;

                SetModified();
            }
        }
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Creates a callout Annotation.
    /// </summary>
    public CalloutAnnotation() : base()
    {
        AnnotationType = AnnotationType.Callout;
    }

    /// <summary>
    /// Returns a Callout annotation with the specified entryId, pageId, and session.
    /// </summary>
    /// <param name="entryId">The entryId</param>
    /// <param name="pageId">The pageId</param>
    /// <param name="session">The Session object.</param>
    public CalloutAnnotation(int entryId, long pageId, Session session) : base(entryId, pageId, session)
    {
        AnnotationType = AnnotationType.Callout;
    }

    /// <summary>
    /// Obtains the latest annotation information from the repository.
    /// </summary>
    /// <param name="keepChanges">If true, updated modifications made to the local object will be preserved. If false, the local object will be reset to the current state in the repository</param>
    /// <exception cref="InvalidOperationException">Thrown if the local object does not represent an object in the repository</exception>
    /// <exception cref="MalformedDataException">Thrown if the response data was invalid in some way</exception>
    public override void Refresh(bool keepChanges)
    {
        // An annotation not yet stored in the repository has no identity, so there is nothing to
        // read back.
        if (IsNew)
            throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

        if (!IsConnected)
            throw new NoConnectionException();

        base.Refresh(keepChanges);

        var info = Annotation.GetInfo(EntryId, PageId, ItemId, Session);

        // The item must still be a callout. Any other type means the reply does not match this
        // object.
        if (info.AnnotationType != AnnotationType.Callout)
        {
            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
        }

        // isModified is cleared before CopyFrom, because CopyFrom skips the callout fields while
        // modifications are outstanding.
        if (!keepChanges)
            isModified = WillDelete = false;

        CopyFrom(info);
        if (!WillDelete && !IsModified)
            ClearPending();
    }

    /// <summary>
    /// Duplicates the contents of the source object to this Annotation object.
    /// </summary>
    protected internal override void CopyFrom(AnnotationBase src)
    {
        // With unsaved edits, the callout fields keep their local values and only base fields are
        // copied.
        if (src is CalloutAnnotation && !IsModified)    // skip this if modifications are outstanding
        {
            var src_cat = (CalloutAnnotation) src;
            boxCoordinates = src_cat.boxCoordinates;
            focusPosition = src_cat.focusPosition;
            fillColor = src_cat.fillColor;
            borderColor = src_cat.borderColor;
            borderStyle = src_cat.borderStyle;
            borderThickness = src_cat.borderThickness;
            focusStyle = src_cat.focusStyle;
            opacity = src_cat.opacity;
            textSize = src_cat.textSize;
            text = src_cat.text;
            direction = src_cat.direction;
        }

        base.CopyFrom(src);
    }

    internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
    {
        base.WriteAttributes(writer, lfVer);

        // The box is written as two corners. For example, Left 10, Top 20, Right 110, Bottom 70
        // gives x1=10, y1=20, x2=110, y2=70.
        writer.WriteAttributeString("x1", boxCoordinates.Left.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("y1", boxCoordinates.Top.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("x2", boxCoordinates.Right.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("y2", boxCoordinates.Bottom.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("focusx", focusPosition.X.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("focusy", focusPosition.Y.ToString(CultureInfo.InvariantCulture));
        // Colors are written in BGR order, the same order FromXml decodes with FromBgr.
        writer.WriteAttributeString("fillcolor", ProtocolUtil.BgrStringFromColor(fillColor));
        writer.WriteAttributeString("linecolor", ProtocolUtil.BgrStringFromColor(borderColor));
        writer.WriteAttributeString("thickness", borderThickness.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("opacity", opacity.ToString(CultureInfo.InvariantCulture));
        // Enums are sent as their integer values, and FromXml casts them back.
        writer.WriteAttributeString("linestyle", ((int) borderStyle).ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("focusstyle", ((int) focusStyle).ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("textsize", textSize.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("direction", ((int) direction).ToString(CultureInfo.InvariantCulture));
    }

    internal override void WriteElements(XmlWriter writer, LFVersion lfVer)
    {
        base.WriteElements(writer, lfVer);

        // Text is written as an element, while every other callout property is an attribute.
        writer.WriteElementString("text", "http://obnevio.com/namespaces/cr/", text);
    }

    internal override void FromXml(XmlReader reader)
    {
        // With no attributes the method returns early and leaves every field, including the box,
        // unchanged.
        if (!reader.MoveToFirstAttribute())
            return;

        int x1 = default, y1 = default, x2 = default, y2 = default;

        do
        {
            // The base class reads its own attributes from the same pass. The chain below then
            // picks out the callout ones.
            FromAttribute(reader);

            if (reader.LocalName == "opacity")
                opacity = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "focusx")
                focusPosition.X = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "focusy")
                focusPosition.Y = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "x1")
                x1 = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "y1")
                y1 = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "x2")
                x2 = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "y2")
                y2 = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "fillcolor")
            {
                // Colors arrive as hexadecimal. A value of -1 means transparent, and anything else
                // is decoded as BGR.
                var val = Convert.ToInt32(reader.Value, 16);
                fillColor = val == -1 ? LfColor.TRANSPARENT : LfColor.FromBgr(val);
            }
            else if (reader.LocalName == "linecolor")
                borderColor = LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
            else if (reader.LocalName == "thickness")
                borderThickness = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "focusstyle")
                focusStyle = (LineEndingStyle) XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "linestyle")
                borderStyle = (LineStyle) XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "text")
                text = reader.Value;
            else if (reader.LocalName == "textsize")
                textSize = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "direction")
                direction = (TextDirection) XmlConvert.ToInt32(reader.Value);
        } while (reader.MoveToNextAttribute());

        // The corners are turned back into a rectangle of origin and size. For example, x1=10,
        // y1=20, x2=110, y2=70 gives width 100 and height 50. A missing corner counts as 0.
        boxCoordinates = new LfRectangle(x1, y1, x2 - x1, y2 - y1);
    }

    #endregion
}
