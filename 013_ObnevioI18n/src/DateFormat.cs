/*
 * Wraps a native ICU date formatter held through m_pDF. Each static factory asks NativeHelpers for
 * a native formatter, wraps a non-null result in a new DateFormat and throws
 * InsufficientMemoryException when the native call returns null. The locale-based factories first
 * reject a null locale and then pass its native pointer through Ref().
 */
using System;

namespace Obnevio.I18n
{
  public partial class DateFormat : System.ICloneable, System.IDisposable
  {
    public static unsafe Obnevio.I18n.DateFormat CreateInstance()
    {
      icu_44.DateFormat* pDF = NativeHelpers.DateFormat_CreateInstance();
      if (pDF != null)
      {
        return new Obnevio.I18n.DateFormat(pDF);
      }
      throw new System.InsufficientMemoryException();
    }

    public static unsafe Obnevio.I18n.DateFormat CreateTimeInstance(
      Obnevio.I18n.DateFormatStyle style,
      Obnevio.I18n.Locale locale)
    {
      if(locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      // DateFormatStyle is cast by value to the native EStyle, so the two enums must share
      // numbering; the same holds for both styles in CreateDateTimeInstance.
      icu_44.DateFormat* pDF = NativeHelpers.DateFormat_CreateTimeInstance((icu_44.DateFormat.EStyle)style, locale.Ref());
      if(pDF != null)
      {
        return new Obnevio.I18n.DateFormat(pDF);
      }
      throw new System.InsufficientMemoryException();
    }

    public static unsafe Obnevio.I18n.DateFormat CreateDateInstance(
      Obnevio.I18n.DateFormatStyle style,
      Obnevio.I18n.Locale locale)
    {
      if(locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      icu_44.DateFormat* pDF = NativeHelpers.DateFormat_CreateDateInstance((icu_44.DateFormat.EStyle)style, locale.Ref());
      if(pDF != null)
      {
        return new Obnevio.I18n.DateFormat(pDF);
      }
      throw new System.InsufficientMemoryException();
    }

    public static unsafe Obnevio.I18n.DateFormat CreateDateTimeInstance(
      Obnevio.I18n.DateFormatStyle dateStyle,
      Obnevio.I18n.DateFormatStyle timeStyle,
      Obnevio.I18n.Locale locale)
    {
      if(locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      icu_44.DateFormat* pDF = NativeHelpers.DateFormat_CreateDateTimeInstance(
        (icu_44.DateFormat.EStyle)dateStyle, (icu_44.DateFormat.EStyle)timeStyle, locale.Ref());
      if (pDF != null)
      {
        return new Obnevio.I18n.DateFormat(pDF);
      }
      throw new System.InsufficientMemoryException();
    }

    public override int GetHashCode()
    {
      // Returns 0 for every instance, independent of the native formatter.
      return 0;
    }

    protected unsafe DateFormat(
      icu_44.DateFormat* pDF)
    {
      // Stores pDF as given; the factories above only reach this with a non-null pointer.
      m_pDF = pDF;
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    protected unsafe icu_44.DateFormat* m_pDF;
  }
}
