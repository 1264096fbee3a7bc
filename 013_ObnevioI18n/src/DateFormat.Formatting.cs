using System;

namespace Obnevio.I18n
{
  public partial class DateFormat
  {
    /// <summary>
    /// For subclasses that create their native format in their own constructor.
    /// </summary>
    protected DateFormat()
    {
    }

    ~DateFormat()
    {
      Dispose(false);
    }

    public unsafe System.Object Clone()
    {
      return new Obnevio.I18n.DateFormat(NativeHelpers.DateFormat_Clone(m_pDF));
    }

    /// <summary>
    /// Formats the calendar's time; the field position receives the span of its field.
    /// </summary>
    public unsafe System.String Format(Obnevio.I18n.Calendar calendar, Obnevio.I18n.FieldPosition fieldPosition)
    {
      return NativeHelpers.TakeString(NativeHelpers.DateFormat_Format(m_pDF, calendar.Ptr(), fieldPosition.Ptr()));
    }

    /// <summary>
    /// Parses the text from the parse position on into the calendar's fields. The position moves
    /// past the text read; on failure it stays and its ErrorIndex is set.
    /// </summary>
    public unsafe void Parse(System.String text, Obnevio.I18n.Calendar calendar, Obnevio.I18n.ParsePosition parsePosition)
    {
      NativeHelpers.DateFormat_Parse(m_pDF, text, calendar.Ptr(), parsePosition.Ptr());
    }

    /// <summary>
    /// The format keeps its own copy of the calendar given.
    /// </summary>
    public unsafe Obnevio.I18n.Calendar UseCalendar
    {
      set
      {
        NativeHelpers.DateFormat_SetCalendar(m_pDF, value.Ptr());
      }
    }

    protected virtual unsafe void Dispose(System.Boolean disposing)
    {
      if (m_pDF != null)
      {
        NativeHelpers.DateFormat_Delete(m_pDF);
        m_pDF = null;
      }
    }
  }
}
