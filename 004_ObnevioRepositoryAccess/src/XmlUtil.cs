/*
 * Static helpers that turn repository values into XML and WebDAV text and back. EscapeXML and
 * UnEscapeXML are a pair that write control characters (except tab) and the backslash as a
 * backslash followed by two hex digits. ToWebDavName and FromWebDavName are a pair that write
 * characters not allowed in an XML name, and any character above 0xFF, as "_x" plus four hex
 * digits plus "_"; IsValidNameChar decides which characters are allowed. ToBoolean, ToUInt32 and
 * ToDateTime parse attribute text, and EncodeString replaces markup characters with entity
 * references. No method keeps state, so they can be called in any order.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
  /// <summary>Utility methods for processing Obnevio-specific XML. </summary>
  static class XmlUtil
  {
    /// <summary>Namespace for DAV elements and attributes.</summary>
    public const string DavNamespace = @"DAV:";
    /// <summary>Namespace prefix for DAV elements and attributes.</summary>
    public const string DavPrefix = "D";
    /// <summary>Namespace for Obnevio properties and attributes.</summary>
    public const string LfNamespace = "http://obnevio.com/namespaces/cr/";
    /// <summary>Namespace prefix for Obnevio elements and attributes.</summary>
    public const string LfPrefix = "LF";
    /// <summary>Namespace for Obnevio field elements.</summary>
    public const string LfFieldNamespace = "http://obnevio.com/namespaces/cr/fields/";
    /// <summary>Namespace prefix for Obnevio field elements.</summary>
    public const string LfFieldPrefix = "F";

    /// <summary>Create a standard XmlReader with good default settings.</summary>
    public static XmlReader GetStdReader(this Stream input)
    {
      // Wraps the stream in an LFXmlReader; because this is an extension method it can be called
      // as stream.GetStdReader().
      return new LFXmlReader(input);
    }

    /// <summary>
    /// Escape XML special characters.
    /// </summary>
    /// <param name="xmlValue">The source string.</param>
    /// <returns>The escaped string.</returns>
    public static string EscapeXML(string xmlValue)
    {
      // A null argument fails here with NullReferenceException, since Length is read before any
      // check.
      int strLength = xmlValue.Length;
      // The capacity is only a starting size: each escaped character adds two extra characters to
      // the output.
      StringBuilder escapedStr = new StringBuilder(strLength);
      for (int i = 0; i < strLength; i++)
      {
        char ch = xmlValue[i];
        // Because && binds tighter than ||, this reads as "a control character other than tab, or
        // a backslash". For example, a newline (0x0A) becomes "\0a". Escaping the backslash itself
        // keeps the encoding reversible: the literal text "\41" becomes "\5c41", which UnEscapeXML
        // turns back into "\41" rather than "A". The x2 format writes two lowercase digits, which
        // is enough because every escaped value is below 0x60.
        if (ch < ' ' && ch != '\t' || ch == '\\')
        {
          // escape control characters.
          escapedStr.AppendFormat(CultureInfo.InvariantCulture, @"\{0:x2}", (int)ch);
        }
        else
        {
          // Tab, printable characters and all characters from 0x20 upward, apart from the
          // backslash, pass through unchanged.
          escapedStr.Append(ch);
        }
      }
      return escapedStr.ToString();
    }

    /// <summary>
    /// UnEscape XML special characters.
    /// </summary>
    /// <param name="rowValue">The source string.</param>
    /// <returns>The unescaped string.</returns>
    public static string UnEscapeXML(string rowValue)
    {
      // The index is declared outside the loop because the escape branch advances it by hand.
      int start;
      int strLength = rowValue.Length;
      // Like EscapeXML, this reads Length first, so a null argument throws NullReferenceException.
      StringBuilder escapedStr = new StringBuilder(strLength);
      for (start = 0; start < strLength; start++)
      {
        // start + 2 < strLength makes sure both digit positions exist. A backslash at the end, or
        // one not followed by two hex digits, is copied as a literal character by the append at
        // the bottom of the loop. Upper and lower case digits are both accepted.
        if (rowValue[start] == '\\' && start + 2 < strLength && Uri.IsHexDigit(rowValue[start + 1]) && Uri.IsHexDigit(rowValue[start + 2]))
        {
          // uri hex digit,
          int value = 0;
          char ch;
          // The pre-increment moves from the backslash to the first digit. After the second
          // pre-increment, the loop's own start++ steps past both digits.
          ch = rowValue[++start];
          if (ch >= '0' && ch <= '9')
          {
            // The first digit is the high nibble. For example, "\5c" gives 5 << 4 = 0x50 here, and
            // then 0x50 | 12 = 0x5C, the backslash.
            value = (ch - '0') << 4;
          }
          else if (ch >= 'A' && ch <= 'F')
          {
            value = (10 + ch - 'A') << 4;
          }
          else
          {
            // Only lower case a-f can reach this branch, because the hex-digit check in the
            // condition ruled out every other character.
            value = (10 + ch - 'a') << 4;
          }
          ch = rowValue[++start];
          if (ch >= '0' && ch <= '9')
          {
            value |= (ch - '0');
          }
          else if (ch >= 'A' && ch <= 'F')
          {
            value |= (10 + ch - 'A');
          }
          else
          {
            value |= (10 + ch - 'a');
          }
          // Two hex digits limit the decoded value to 0xFF or less, so this branch only produces
          // characters in that range.
          escapedStr.Append((char)value);
          // Skips the literal append below, so the three consumed characters produce exactly one
          // output character.
          continue;
        }
        escapedStr.Append(rowValue[start]);
      }
      return escapedStr.ToString();
    }

    /// <summary>
    /// Convert an XML value to a boolean v5 value.
    /// </summary>
    /// <param name="xmlValue">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static bool ToBoolean(string xmlValue)
    {
      // Only the exact strings "T" and "1" give true. Any other value, including "t", "true", "F",
      // an empty string or null, gives false without throwing.
      return (xmlValue == "T" || xmlValue == "1");
    }

    /// <summary>
    /// Convert an XML value to an unsigned 32-bit integer.
    /// </summary>
    /// <param name="xmlValue">The value to convert.</param>
    /// <returns>The converted value.</returns>
    /// <exception cref="MalformedDataException">if the value is not valid.</exception>
    public static uint ToUInt32(string xmlValue)
    {
      // first try uint, to cover full range, if this doesn't work try int.
      uint unsignedResult;
      // NumberStyles.Integer allows a sign and surrounding white space. Values from 0 to
      // 4294967295 succeed here, while negative values fail and fall through to the signed parse.
      if (UInt32.TryParse(xmlValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out unsignedResult))
        return unsignedResult;

      int signedValue;
      // A negative value is reinterpreted bit for bit. GetBytes and ToUInt32 use the same byte
      // order, so "-1" becomes 0xFFFFFFFF (4294967295) and "-2147483648" becomes 2147483648. Text
      // that fits neither type, such as "4294967296", "abc" or null, makes both TryParse calls
      // fail, and the method throws.
      if (Int32.TryParse(xmlValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out signedValue))
        return BitConverter.ToUInt32(BitConverter.GetBytes(signedValue), 0);
      else
        throw new MalformedDataException();
    }

    /// <summary>
    /// Convert an XML value to a date-time v5 value.
    /// </summary>
    /// <param name="xmlValue">The XML value.</param>
    /// <returns>The converted date and time.</returns>
    public static DateTime ToDateTime(string xmlValue)
    {
      // A missing value is not treated as an error: null or an empty string gives
      // DateTime.MinValue as a sentinel.
      if (string.IsNullOrEmpty(xmlValue))
        return DateTime.MinValue;
      DateTime result;
      // Parsing uses the invariant culture. AdjustToUniversal converts a value that carries an
      // offset to UTC, so a time written with +02:00 comes back two hours earlier.
      if (DateTime.TryParse(xmlValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result))
        return result;
      // Any text that is not empty but cannot be parsed is reported as malformed data instead of
      // being returned as a default.
      throw new MalformedDataException();
    }

    /// <summary>
    /// Convert an XML value to a webDav value
    /// </summary>
    /// <param name="xmlValue">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static string ToWebDavName(string xmlValue)
    {
      // Null passes through as null here, whereas FromWebDavName throws on null.
      if (null == xmlValue)
        return null;

      // Returning early for an empty string also protects the xmlValue[start] read below, which
      // assumes at least one character.
      if (0 == xmlValue.Length)
      {
        return xmlValue;
      }

      int start = 0;
      int end = xmlValue.Length;
      // The capacity is a lower bound, since each escaped character grows from one character to
      // seven.
      StringBuilder resultStr = new StringBuilder(xmlValue.Length);

      // The first character is checked with isStart true, so a digit, '.', '-' or combining mark
      // at the front is escaped: "1abc" becomes "_x0031_abc". Any character above 0xFF is escaped
      // even when it is a valid letter, so 'ā' (0x101) becomes "_x0101_". The x4 format writes
      // four lowercase hex digits.
      if (!IsValidNameChar(xmlValue[start], true) || xmlValue[start] > byte.MaxValue)
      {
        resultStr.AppendFormat(CultureInfo.InvariantCulture, "_x{0:x4}_", (int)xmlValue[start]);
      }
      else
      {
        resultStr.Append(xmlValue[start]);
      }

      // Every later character uses the rules for inner characters of a name.
      start++;

      for (; start < end; start++)
      {
        // For inner positions digits, '.', '-' and combining marks are kept. A space becomes
        // "_x0020_", so "a b" becomes "a_x0020_b".
        if (!IsValidNameChar(xmlValue[start], false) || xmlValue[start] > byte.MaxValue)
        {
          resultStr.AppendFormat(CultureInfo.InvariantCulture, "_x{0:x4}_", (int)xmlValue[start]);
        }
        else
        {
          resultStr.Append(xmlValue[start]);
        }
      }

      return resultStr.ToString();
    }

    /// <summary>
    /// Convert WebDAV value to Obnevio value.
    /// </summary>
    /// <param name="rawValue">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public static string FromWebDavName(string rawValue)
    {
      // Unlike ToWebDavName, a null argument is rejected with an exception instead of being
      // returned.
      if (null == rawValue)
        throw new ArgumentNullException("rawValue");

      StringBuilder resultStr = new StringBuilder(rawValue.Length);

      for (int i = 0; i < rawValue.Length; i++)
      {
        // An escape needs seven characters: '_', a lower case 'x', four hex digits and a closing
        // '_'. The check i + 6 < rawValue.Length makes sure the closing underscore exists. Any
        // underscore that does not start such a sequence is copied as it is.
        if (rawValue[i] == '_' && i + 6 < rawValue.Length
            && rawValue[i + 1] == 'x'
            && rawValue[i + 6] == '_'
            && Uri.IsHexDigit(rawValue[i + 2])
            && Uri.IsHexDigit(rawValue[i + 3])
            && Uri.IsHexDigit(rawValue[i + 4])
            && Uri.IsHexDigit(rawValue[i + 5]))
        {
          // uri hex digit,
          string part = rawValue[i + 2].ToString() +
            rawValue[i + 3].ToString() +
            rawValue[i + 4].ToString() +
            rawValue[i + 5].ToString();
          // Four hex digits give at most 0xFFFF, so the cast to char below never loses bits.
          int code = int.Parse(part, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
          char ch = (char)code;

          // Moves i onto the closing underscore, and the loop's i++ then steps past it. For
          // example, with "a_x0020_b" at i = 1, a space is appended, i becomes 7, and the next
          // pass reads 'b', giving "a b".
          i = i + 6;
          resultStr.Append(ch);
          continue;
        }

        resultStr.Append(rawValue[i]);
      }
      return resultStr.ToString();
    }

    /// <summary>
    /// Special character handling in text.
    /// </summary>
    /// <remarks>
    /// The special characters handled here are &lt;, &gt;, &amp; and &quot;.
    /// </remarks>
    /// <param name="text">The text which was being processed.</param>
    /// <returns>The string representing the encoding text.</returns>
    public static string EncodeString(string text)
    {
      // A null argument throws NullReferenceException when source.Length is read.
      StringBuilder buffer = new StringBuilder();

      char value;
      string source = text;

      for (int i = 0; i < source.Length; i++)
      {
        value = source[i];

        // Inside a switch nested in a for loop, continue moves on to the next character, so the
        // four replaced characters skip the plain append below. For example, a<b & "c" becomes
        // a&lt;b &amp; &quot;c&quot;.
        switch (value)
        {
          case '"':
            buffer.Append("&quot;");
            continue;
          case '&':
            buffer.Append("&amp;");
            continue;
          case '<':
            buffer.Append("&lt;");
            continue;
          case '>':
            buffer.Append("&gt;");
            continue;
          // The '=' case only breaks out of the switch, so '=' is appended unchanged like any
          // other character, including the apostrophe, which is not encoded.
          case '=':
            break;
        }
        buffer.Append(value);
      }
      return buffer.ToString();
    }

    /// <summary>Verify that a codepoint is allowed to start or be part of an xml name.</summary>
    public static bool IsValidNameChar(char value, bool isStart)
    {
      // Letter ::= BaseChar | Ideographic
      if (value == '_' || value <= 'Z' && value >= 'A' || value <= 'z' && value >= 'a' ||
        value <= '\u00d6' && value >= '\u00c0' ||
        value <= '\u00f6' && value >= '\u00d8' ||
        value <= '\u00ff' && value >= '\u00f8' ||
        value <= '\u0131' && value >= '\u0100' ||
        value <= '\u013e' && value >= '\u0134' ||
        value <= '\u0148' && value >= '\u0141' ||
        value <= '\u017e' && value >= '\u014a' ||
        value <= '\u01c3' && value >= '\u0180' ||
        value <= '\u01f0' && value >= '\u01cd' ||
        value <= '\u01f5' && value >= '\u01f4' ||
        value <= '\u0217' && value >= '\u01fa' ||
        value <= '\u02a8' && value >= '\u0250' ||
        value <= '\u02c1' && value >= '\u02bb' ||
        value == '\u0386' ||
        value <= '\u038a' && value >= '\u0388' ||
        value == '\u038c' ||
        value <= '\u03a1' && value >= '\u038e' ||
        value <= '\u03ce' && value >= '\u03a3' ||
        value <= '\u03d6' && value >= '\u03d0' ||
        value == '\u03da' ||
        value == '\u03dc' ||
        value == '\u03de' ||
        value == '\u03e0' ||
        value <= '\u03f3' && value >= '\u03e2' ||
        value <= '\u040c' && value >= '\u0401' ||
        value <= '\u044f' && value >= '\u040e' ||
        value <= '\u045c' && value >= '\u0451' ||
        value <= '\u0481' && value >= '\u045e' ||
        value <= '\u04c4' && value >= '\u0490' ||
        value <= '\u04c8' && value >= '\u04c7' ||
        value <= '\u04cc' && value >= '\u04cb' ||
        value <= '\u04eb' && value >= '\u04d0' ||
        value <= '\u04f5' && value >= '\u04ee' ||
        value <= '\u04f9' && value >= '\u04f8' ||
        value <= '\u0556' && value >= '\u0531' ||
        value == '\u0559' ||
        value <= '\u0586' && value >= '\u0561' ||
        value <= '\u05ea' && value >= '\u05d0' ||
        value <= '\u05f2' && value >= '\u05f0' ||
        value <= '\u063a' && value >= '\u0621' ||
        value <= '\u064a' && value >= '\u0641' ||
        value <= '\u06b7' && value >= '\u0671' ||
        value <= '\u06be' && value >= '\u06ba' ||
        value <= '\u06ce' && value >= '\u06c0' ||
        value <= '\u06e6' && value >= '\u06e5' ||
        value <= '\u0939' && value >= '\u0905' ||
        value == '\u093d' ||
        value <= '\u0961' && value >= '\u0958' ||
        value <= '\u098c' && value >= '\u0985' ||
        value <= '\u0990' && value >= '\u098f' ||
        value <= '\u09a8' && value >= '\u0993' ||
        value <= '\u09b0' && value >= '\u09aa' ||
        value == '\u09b2' ||
        value <= '\u09b9' && value >= '\u09b6' ||
        value <= '\u09dd' && value >= '\u09dc' ||
        value <= '\u09e1' && value >= '\u09df' ||
        value <= '\u09f1' && value >= '\u09f0' ||
        value <= '\u0a0a' && value >= '\u0a05' ||
        value <= '\u0a10' && value >= '\u0a0f' ||
        value <= '\u0a28' && value >= '\u0a13' ||
        value <= '\u0a30' && value >= '\u0a2a' ||
        value <= '\u0a33' && value >= '\u0a32' ||
        value <= '\u0a36' && value >= '\u0a35' ||
        value <= '\u0a39' && value >= '\u0a38' ||
        value <= '\u0a5c' && value >= '\u0a59' ||
        value == '\u0a5e' ||
        value <= '\u0a74' && value >= '\u0a72' ||
        value <= '\u0a8b' && value >= '\u0a85' ||
        value == '\u0a8d' ||
        value <= '\u0a91' && value >= '\u0a8f' ||
        value <= '\u0aa8' && value >= '\u0a93' ||
        value <= '\u0ab0' && value >= '\u0aaa' ||
        value <= '\u0ab3' && value >= '\u0ab2' ||
        value <= '\u0ab9' && value >= '\u0ab5' ||
        value == '\u0abd' ||
        value == '\u0ae0' ||
        value <= '\u0b0c' && value >= '\u0b05' ||
        value <= '\u0b10' && value >= '\u0b0f' ||
        value <= '\u0b28' && value >= '\u0b13' ||
        value <= '\u0b30' && value >= '\u0b2a' ||
        value <= '\u0b33' && value >= '\u0b32' ||
        value <= '\u0b39' && value >= '\u0b36' ||
        value == '\u0b3d' ||
        value <= '\u0b5d' && value >= '\u0b5c' ||
        value <= '\u0b61' && value >= '\u0b5f' ||
        value <= '\u0b8a' && value >= '\u0b85' ||
        value <= '\u0b90' && value >= '\u0b8e' ||
        value <= '\u0b95' && value >= '\u0b92' ||
        value <= '\u0b9a' && value >= '\u0b99' ||
        value == '\u0b9c' ||
        value <= '\u0b9f' && value >= '\u0b9e' ||
        value <= '\u0ba4' && value >= '\u0ba3' ||
        value <= '\u0baa' && value >= '\u0ba8' ||
        value <= '\u0bb5' && value >= '\u0bae' ||
        value <= '\u0bb9' && value >= '\u0bb7' ||
        value <= '\u0c0c' && value >= '\u0c05' ||
        value <= '\u0c10' && value >= '\u0c0e' ||
        value <= '\u0c28' && value >= '\u0c12' ||
        value <= '\u0c33' && value >= '\u0c2a' ||
        value <= '\u0c39' && value >= '\u0c35' ||
        value <= '\u0c61' && value >= '\u0c60' ||
        value <= '\u0c8c' && value >= '\u0c85' ||
        value <= '\u0c90' && value >= '\u0c8e' ||
        value <= '\u0ca8' && value >= '\u0c92' ||
        value <= '\u0cb3' && value >= '\u0caa' ||
        value <= '\u0cb9' && value >= '\u0cb5' ||
        value == '\u0cde' ||
        value <= '\u0ce1' && value >= '\u0ce0' ||
        value <= '\u0d0c' && value >= '\u0d05' ||
        value <= '\u0d10' && value >= '\u0d0e' ||
        value <= '\u0d28' && value >= '\u0d12' ||
        value <= '\u0d39' && value >= '\u0d2a' ||
        value <= '\u0d61' && value >= '\u0d60' ||
        value <= '\u0e2e' && value >= '\u0e01' ||
        value == '\u0e30' ||
        value <= '\u0e33' && value >= '\u0e32' ||
        value <= '\u0e45' && value >= '\u0e40' ||
        value <= '\u0e82' && value >= '\u0e81' ||
        value == '\u0e84' ||
        value <= '\u0e88' && value >= '\u0e87' ||
        value == '\u0e8a' ||
        value == '\u0e8d' ||
        value <= '\u0e97' && value >= '\u0e94' ||
        value <= '\u0e9f' && value >= '\u0e99' ||
        value <= '\u0ea3' && value >= '\u0ea1' ||
        value == '\u0ea5' ||
        value == '\u0ea7' ||
        value <= '\u0eab' && value >= '\u0eaa' ||
        value <= '\u0eae' && value >= '\u0ead' ||
        value == '\u0eb0' ||
        value <= '\u0eb3' && value >= '\u0eb2' ||
        value == '\u0ebd' ||
        value <= '\u0ec4' && value >= '\u0ec0' ||
        value <= '\u0f47' && value >= '\u0f40' ||
        value <= '\u0f69' && value >= '\u0f49' ||
        value <= '\u10c5' && value >= '\u10a0' ||
        value <= '\u10f6' && value >= '\u10d0' ||
        value == '\u1100' ||
        value <= '\u1103' && value >= '\u1102' ||
        value <= '\u1107' && value >= '\u1105' ||
        value == '\u1109' ||
        value <= '\u110c' && value >= '\u110b' ||
        value <= '\u1112' && value >= '\u110e' ||
        value == '\u113c' ||
        value == '\u113e' ||
        value == '\u1140' ||
        value == '\u114c' ||
        value == '\u114e' ||
        value == '\u1150' ||
        value <= '\u1155' && value >= '\u1154' ||
        value == '\u1159' ||
        value <= '\u1161' && value >= '\u115f' ||
        value == '\u1163' ||
        value == '\u1165' ||
        value == '\u1167' ||
        value == '\u1169' ||
        value <= '\u116e' && value >= '\u116d' ||
        value <= '\u1173' && value >= '\u1172' ||
        value == '\u1175' ||
        value == '\u119e' ||
        value == '\u11a8' ||
        value == '\u11ab' ||
        value <= '\u11af' && value >= '\u11ae' ||
        value <= '\u11b8' && value >= '\u11b7' ||
        value == '\u11ba' ||
        value <= '\u11c2' && value >= '\u11bc' ||
        value == '\u11eb' ||
        value == '\u11f0' ||
        value == '\u11f9' ||
        value <= '\u1e9b' && value >= '\u1e00' ||
        value <= '\u1ef9' && value >= '\u1ea0' ||
        value <= '\u1f15' && value >= '\u1f00' ||
        value <= '\u1f1d' && value >= '\u1f18' ||
        value <= '\u1f45' && value >= '\u1f20' ||
        value <= '\u1f4d' && value >= '\u1f48' ||
        value <= '\u1f57' && value >= '\u1f50' ||
        value == '\u1f59' ||
        value == '\u1f5b' ||
        value == '\u1f5d' ||
        value <= '\u1f7d' && value >= '\u1f5f' ||
        value <= '\u1fb4' && value >= '\u1f80' ||
        value <= '\u1fbc' && value >= '\u1fb6' ||
        value == '\u1fbe' ||
        value <= '\u1fc4' && value >= '\u1fc2' ||
        value <= '\u1fcc' && value >= '\u1fc6' ||
        value <= '\u1fd3' && value >= '\u1fd0' ||
        value <= '\u1fdb' && value >= '\u1fd6' ||
        value <= '\u1fec' && value >= '\u1fe0' ||
        value <= '\u1ff4' && value >= '\u1ff2' ||
        value <= '\u1ffc' && value >= '\u1ff6' ||
        value == '\u2126' ||
        value <= '\u212b' && value >= '\u212a' ||
        value == '\u212e' ||
        value <= '\u2182' && value >= '\u2180' ||
        value <= '\u3094' && value >= '\u3041' ||
        value <= '\u30fa' && value >= '\u30a1' ||
        value <= '\u312c' && value >= '\u3105' ||
        value <= '\ud7a3' && value >= '\uac00' ||
        value <= '\u9fa5' && value >= '\u4e00' ||
        value == '\u3007' ||
        value <= '\u3029' && value >= '\u3021')
      {
        // Underscore and the Letter ranges (base characters and ideographs) are the only
        // characters accepted in both the first position and later positions.
        return true;
      }
      // At the first position nothing beyond letters and underscore is allowed. For example, '1'
      // gives false when isStart is true, and true through the digit check when it is false.
      if (isStart)
        return false;

      // '.' and '-' are allowed only after the first character. A colon is never accepted by any
      // check in this method, so ToWebDavName always escapes it as "_x003a_".
      if (value == '.' || value == '-' || value == '_')
      {
        return true;
      }

      // Digit
      if (value >= '0' && value <= '9' ||
        value <= '\u0669' && value >= '\u0660' ||
        value <= '\u06f9' && value >= '\u06f0' ||
        value <= '\u096f' && value >= '\u0966' ||
        value <= '\u09ef' && value >= '\u09e6' ||
        value <= '\u0a6f' && value >= '\u0a66' ||
        value <= '\u0aef' && value >= '\u0ae6' ||
        value <= '\u0b6f' && value >= '\u0b66' ||
        value <= '\u0bef' && value >= '\u0be7' ||
        value <= '\u0c6f' && value >= '\u0c66' ||
        value <= '\u0cef' && value >= '\u0ce6' ||
        value <= '\u0d6f' && value >= '\u0d66' ||
        value <= '\u0e59' && value >= '\u0e50' ||
        value <= '\u0ed9' && value >= '\u0ed0' ||
        value <= '\u0f29' && value >= '\u0f20'
        )
      {
        // Digits include ASCII 0-9 and the decimal digit blocks of several other scripts listed
        // above.
        return true;
      }

      // CombiningChar
      if (value <= '\u0345' && value >= '\u0300' ||
        value <= '\u0361' && value >= '\u0360' ||
        value <= '\u0486' && value >= '\u0483' ||
        value <= '\u05a1' && value >= '\u0591' ||
        value <= '\u05b9' && value >= '\u05a3' ||
        value <= '\u05bd' && value >= '\u05bb' ||
        value == '\u05bf' ||
        value <= '\u05c2' && value >= '\u05c1' ||
        value == '\u05c4' ||
        value <= '\u0652' && value >= '\u064b' ||
        value == '\u0670' ||
        value <= '\u06dc' && value >= '\u06d6' ||
        value <= '\u06df' && value >= '\u06dd' ||
        value <= '\u06e4' && value >= '\u06e0' ||
        value <= '\u06e8' && value >= '\u06e7' ||
        value <= '\u06ed' && value >= '\u06ea' ||
        value <= '\u0903' && value >= '\u0901' ||
        value == '\u093c' ||
        value <= '\u094c' && value >= '\u093e' ||
        value == '\u094d' ||
        value <= '\u0954' && value >= '\u0951' ||
        value <= '\u0963' && value >= '\u0962' ||
        value <= '\u0983' && value >= '\u0981' ||
        value == '\u09bc' ||
        value == '\u09be' ||
        value == '\u09bf' ||
        value <= '\u09c4' && value >= '\u09c0' ||
        value <= '\u09c8' && value >= '\u09c7' ||
        value <= '\u09cd' && value >= '\u09cb' ||
        value == '\u09d7' ||
        value <= '\u09e3' && value >= '\u09e2' ||
        value == '\u0a02' ||
        value == '\u0a3c' ||
        value == '\u0a3e' ||
        value == '\u0a3f' ||
        value <= '\u0a42' && value >= '\u0a40' ||
        value <= '\u0a48' && value >= '\u0a47' ||
        value <= '\u0a4d' && value >= '\u0a4b' ||
        value <= '\u0a71' && value >= '\u0a70' ||
        value <= '\u0a83' && value >= '\u0a81' ||
        value == '\u0abc' ||
        value <= '\u0ac5' && value >= '\u0abe' ||
        value <= '\u0ac9' && value >= '\u0ac7' ||
        value <= '\u0acd' && value >= '\u0acb' ||
        value <= '\u0b03' && value >= '\u0b01' ||
        value == '\u0b3c' ||
        value <= '\u0b43' && value >= '\u0b3e' ||
        value <= '\u0b48' && value >= '\u0b47' ||
        value <= '\u0b4d' && value >= '\u0b4b' ||
        value <= '\u0b57' && value >= '\u0b56' ||
        value <= '\u0b83' && value >= '\u0b82' ||
        value <= '\u0bc2' && value >= '\u0bbe' ||
        value <= '\u0bc8' && value >= '\u0bc6' ||
        value <= '\u0bcd' && value >= '\u0bca' ||
        value == '\u0bd7' ||
        value <= '\u0c03' && value >= '\u0c01' ||
        value <= '\u0c44' && value >= '\u0c3e' ||
        value <= '\u0c48' && value >= '\u0c46' ||
        value <= '\u0c4d' && value >= '\u0c4a' ||
        value <= '\u0c56' && value >= '\u0c55' ||
        value <= '\u0c83' && value >= '\u0c82' ||
        value <= '\u0cc4' && value >= '\u0cbe' ||
        value <= '\u0cc8' && value >= '\u0cc6' ||
        value <= '\u0ccd' && value >= '\u0cca' ||
        value <= '\u0cd6' && value >= '\u0cd5' ||
        value <= '\u0d03' && value >= '\u0d02' ||
        value <= '\u0d43' && value >= '\u0d3e' ||
        value <= '\u0d48' && value >= '\u0d46' ||
        value <= '\u0d4d' && value >= '\u0d4a' ||
        value == '\u0d57' ||
        value == '\u0e31' ||
        value <= '\u0e3a' && value >= '\u0e34' ||
        value <= '\u0e4e' && value >= '\u0e47' ||
        value == '\u0eb1' ||
        value <= '\u0eb9' && value >= '\u0eb4' ||
        value <= '\u0ebc' && value >= '\u0ebb' ||
        value <= '\u0ecd' && value >= '\u0ec8' ||
        value <= '\u0f19' && value >= '\u0f18' ||
        value == '\u0f35' ||
        value == '\u0f37' ||
        value == '\u0f39' ||
        value == '\u0f3e' ||
        value == '\u0f3f' ||
        value <= '\u0f84' && value >= '\u0f71' ||
        value <= '\u0f8b' && value >= '\u0f86' ||
        value <= '\u0f95' && value >= '\u0f90' ||
        value == '\u0f97' ||
        value <= '\u0fad' && value >= '\u0f99' ||
        value <= '\u0fb7' && value >= '\u0fb1' ||
        value == '\u0fb9' ||
        value <= '\u20dc' && value >= '\u20d0' ||
        value == '\u20e1' ||
        value <= '\u302f' && value >= '\u302a' ||
        value == '\u3099' ||
        value == '\u309a')
      {
        // Combining marks may follow a first character but never begin a name.
        return true;
      }

      // Extender
      switch (value)
      {
        case '\u00b7':
        case '\u02d0':
        case '\u02d1':
        case '\u0387':
        case '\u0640':
        case '\u0e46':
        case '\u0ec6':
        case '\u3005':
          // These single extender code points are allowed only at inner positions.
          return true;
      }

      if (value <= '\u3035' && value >= '\u3031' ||
        value <= '\u309e' && value >= '\u309d' ||
        value <= '\u30fe' && value >= '\u30fc')
      {
        // These extender ranges are also allowed only at inner positions.
        return true;
      }

      // Any other character, such as a space, '/', ':' or a control character, is rejected, which
      // makes ToWebDavName escape it.
      return false;
    }
  }
}
