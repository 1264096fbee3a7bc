/*
 * Wraps a native ICU locale held through m_pLocale, together with a destroy flag set at
 * construction. Public constructors build the locale from language, territory, variant and keyword
 * parts through Init, passing null for any part omitted. The private pointer constructors wrap an
 * existing native locale and set destroy to false or true. The string properties each fetch a
 * native C string and copy it into a managed string, turning a null pointer into the empty string,
 * while Equals and GetHashCode rely on native comparison and hashing.
 */
using System;

namespace Obnevio.I18n
{
  public sealed partial class Locale : System.ICloneable, System.IDisposable
  {
    /// <summary>
    /// These static fields start as null and are shared by every Locale instance in the process.
    /// </summary>
    private static System.String[] countries = null;
    private static System.String[] languages = null;

    private static System.Object @lock = new System.Object();

    private static Obnevio.I18n.Locale[] availableLocales = null;

    private unsafe Locale(icu_44.Locale* pLocale, System.Boolean borrowed)
    {
      // Sets destroy to false whatever borrowed holds; the one-argument overload below differs
      // only in setting it to true.
      m_pLocale = pLocale;
      destroy = false;
    }

    private unsafe Locale(icu_44.Locale* pLocale)
    {
      m_pLocale = pLocale;
      destroy = true;
    }

    public Locale(System.String language, System.String territory, System.String variant, System.String keywordsAndValues)
    {
      // keywordsAndValues goes to Init unchanged; the shorter overloads pass null for variant and
      // keywords.
      Init(language, territory, variant, keywordsAndValues);
    }

    public Locale(System.String language, System.String territory, System.String variant)
    {
      Init(language, territory, variant, null);
    }

    public Locale(System.String language, System.String territory)
    {
      Init(language, territory, null, null);
    }

    public unsafe System.Object Clone()
    {
      // The native clone goes to the one-argument constructor, so the copy always has destroy set
      // to true, even when the source was built with the borrowed overload.
      return new Obnevio.I18n.Locale(NativeHelpers.Locale_Clone(m_pLocale));
    }

    public sealed override unsafe System.Boolean Equals(System.Object obj)
    {
      if (obj == null)
      {
        return false;
      }

      Obnevio.I18n.Locale rhs = obj as Obnevio.I18n.Locale;

      if (rhs == null)
      {
        return false;
      }

      // Null and non-Locale arguments are unequal; otherwise any nonzero native result means
      // equal.
      return (NativeHelpers.Locale_Equals(m_pLocale, rhs.m_pLocale) != 0);
    }

    public sealed override unsafe System.Int32 GetHashCode()
    {
      return NativeHelpers.Locale_HashCode(m_pLocale);
    }

    public unsafe System.String Language
    {
      get
      {
        // As in every string getter below, a null native pointer yields String.Empty, so these
        // properties never return null.
        System.SByte* lang = NativeHelpers.Locale_GetLanguage(m_pLocale);
        if (lang != null)
        {
          return new System.String(lang);
        }
        return System.String.Empty;
      }

    }

    public unsafe System.String Script
    {
      get
      {
        System.SByte* script = NativeHelpers.Locale_GetScript(m_pLocale);
        if (script != null)
        {
          return new System.String(script);
        }
        return System.String.Empty;
      }

    }

    public unsafe System.String Territory
    {
      get
      {
        // The territory is read from the native country field.
        System.SByte* territory = NativeHelpers.Locale_GetCountry(m_pLocale);
        if (territory != null)
        {
          return new System.String(territory);
        }
        return System.String.Empty;
      }
    }

    public unsafe System.String Variant
    {
      get
      {
        System.SByte* variant = NativeHelpers.Locale_GetVariant(m_pLocale);
        if (variant != null)
        {
          return new System.String(variant);
        }
        return System.String.Empty;
      }
    }

    public unsafe System.String Name
    {
      get
      {
        System.SByte* name = NativeHelpers.Locale_GetName(m_pLocale);
        if (name != null)
        {
          return new System.String(name);
        }
        return System.String.Empty;
      }

    }

    public unsafe System.String BaseName
    {
      get
      {
        System.SByte* baseName = NativeHelpers.Locale_GetBaseName(m_pLocale);
        if (baseName != null)
        {
          return new System.String(baseName);
        }
        return System.String.Empty;
      }
    }

    public unsafe System.String Iso3Language
    {
      get
      {
        System.SByte* iso3Language = NativeHelpers.Locale_GetISO3Language(m_pLocale);
        if (iso3Language != null)
        {
          return new System.String(iso3Language);
        }
        return System.String.Empty;
      }
    }

    public unsafe System.String Iso3Country
    {
      get
      {
        System.SByte* iso3Country = NativeHelpers.Locale_GetISO3Country(m_pLocale);
        if (iso3Country != null)
        {
          return new System.String(iso3Country);
        }
        return System.String.Empty;
      }
    }

    public unsafe System.Int32 Lcid
    {
      get
      {
        return (int)NativeHelpers.Locale_GetLCID(m_pLocale);
      }
    }

    public unsafe System.Boolean IsBogus
    {
      get
      {
        return (NativeHelpers.Locale_IsBogus(m_pLocale) != 0);
      }
    }

    internal unsafe icu_44.Locale* Ptr()
    {
      // Ptr and Ref both return the raw native pointer; DateFormat's factories pass it to native
      // calls through Ref().
      return m_pLocale;
    }

    internal unsafe icu_44.Locale* Ref()
    {
      return m_pLocale;
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    private unsafe icu_44.Locale* m_pLocale;
    /// <summary>
    /// Set only by the two private pointer constructors in this file.
    /// </summary>
    private System.Boolean destroy;
  }
}
