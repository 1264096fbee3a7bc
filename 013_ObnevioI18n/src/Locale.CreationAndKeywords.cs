using System;

namespace Obnevio.I18n
{
  public sealed partial class Locale
  {
    /// <summary>
    /// The default locale of the process.
    /// </summary>
    public unsafe Locale()
    {
      m_pLocale = NativeHelpers.Locale_CreateDefault();
      destroy = true;
    }

    ~Locale()
    {
      Dispose(false);
    }

    /// <summary>
    /// Builds a locale from a full name such as "de_DE@calendar=japanese;currency=EUR".
    /// </summary>
    public static unsafe Obnevio.I18n.Locale CreateFromName(System.String name)
    {
      return new Obnevio.I18n.Locale(NativeHelpers.Locale_CreateFromName(name));
    }

    /// <summary>
    /// Gives null when the locale has no such keyword.
    /// </summary>
    public unsafe System.String GetKeywordValue(System.String keyword)
    {
      return NativeHelpers.TakeString(NativeHelpers.Locale_GetKeywordValue(m_pLocale, keyword));
    }

    /// <summary>
    /// The names of the locale's keywords, or null when it has none; the caller should dispose the
    /// enumerator.
    /// </summary>
    public unsafe System.Collections.Generic.IEnumerator<System.String> Keywords
    {
      get
      {
        icu_44.StringEnumeration* pSE = NativeHelpers.Locale_CreateKeywords(m_pLocale);
        if (pSE != null)
        {
          return new Obnevio.I18n.StringEnumerator(pSE);
        }
        return null;
      }
    }

    private unsafe void Init(System.String language, System.String territory, System.String variant, System.String keywordsAndValues)
    {
      m_pLocale = NativeHelpers.Locale_Create(language, territory, variant, keywordsAndValues);
      destroy = true;
    }

    private unsafe void Dispose(System.Boolean disposing)
    {
      if (destroy && m_pLocale != null)
      {
        NativeHelpers.Locale_Delete(m_pLocale);
      }
      m_pLocale = null;
    }
  }
}
