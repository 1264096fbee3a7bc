/*
 * Expands placeholder tokens in text, written either as $name$ or $name:property$ or as
 * %(name:property;format), into values taken from a substitution context and formatted through a
 * locale; tokens that match no definition are copied through unchanged. TokenSubstituter keeps an
 * ordered list of TokenDefinition objects, filled by RegisterToken, RegisterTokens or
 * RegisterSystemTokens. SubstituteTokens scans the input with a character state machine and calls
 * ReplaceToken for each complete token. ReplaceToken picks the first definition whose name, locale
 * and syntax match, fetches its value and formats it by type. DefaultSubstitutionContext, made by
 * GetDefaultContext, answers value requests from a repository entry, its parent folder and the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Holds the token definitions used for substitution; a new instance has none, so built-in
    /// tokens only resolve after RegisterSystemTokens has been called.
    /// </summary>
    public sealed class TokenSubstituter :ICloneable
    {
        Session session;
        /// <summary>
        /// Order matters: ReplaceToken stops at the first definition that matches, so earlier
        /// registrations win over later ones with the same name and syntax.
        /// </summary>
        List<TokenDefinition> tokens;

        /// <summary>
        /// When true, "$$" and "%%" in the input are kept doubled, and every '%' and '$' in a
        /// substituted value is doubled too, so the whole output stays in escaped form; when false,
        /// "$$" and "%%" collapse to one character.
        /// </summary>
        public bool WillEscapeOutput
        {
            get;
            set;
        }

        /// <summary>
        /// Starts with an empty definition list; the session is only stored here and passed on to
        /// copies.
        /// </summary>
        public TokenSubstituter(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            this.session = session;
            this.tokens = new List<TokenDefinition>();

        }
        

        /// <summary>
        /// Copy constructor used by Clone; the copy gets the same session and escape setting.
        /// </summary>
        public TokenSubstituter(TokenSubstituter source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            WillEscapeOutput = source.WillEscapeOutput;

            this.session = source.session;
            // A new list is built, so registering tokens on the copy does not change the source
            // list, but both lists refer to the same TokenDefinition objects.
            this.tokens = new List<TokenDefinition>( source.tokens);
        }

        /// <summary>
        /// Context that resolves system properties and template field values for one repository
        /// entry and the folder treated as its parent.
        /// </summary>
        class DefaultSubstitutionContext : ITokenSubstitutionContext
        {
            Session session;
            EntryInfo entryInfo;
            FolderInfo folderInfo;

            public DefaultSubstitutionContext(EntryInfo entry)
            {
                this.session = entry.Session;
                this.entryInfo = entry;
                // The entry with Id 1 serves as its own parent, so PARENT lookups and ParentId,
                // ParentName and ParentUuid refer to that entry itself; every other entry uses the
                // folder returned by GetParentFolder.
                this.folderInfo = entry.Id == 1 ? (FolderInfo)entry : entry.GetParentFolder();
            }

            /// <summary>
            /// Returns raw values; Date and DateTime both return the current UTC DateTime and Time
            /// returns the UTC hour, minute and second, while ReplaceToken converts them to local
            /// time and chooses the display format.
            /// </summary>
            public object GetSystemProperty(SystemProperty systemProperty)
            {
                switch (systemProperty)
                {
                    case SystemProperty.Date:
                        return DateTime.UtcNow;
                    case SystemProperty.Time:
                        var t = DateTime.UtcNow;
                        return new TimeOfDay(t.Hour, t.Minute, t.Second);
                    case SystemProperty.DateTime:
                        return DateTime.UtcNow;
                    case SystemProperty.GCount:
                        // The counter value is read through a new RepositoryOptions object on
                        // every request, so two GCount tokens in one input each trigger their own
                        // read.
                        var repOpt = new RepositoryOptions(session);
                        return repOpt.CounterTokenValue;
                    case SystemProperty.EntryId:
                        return entryInfo.Id;
                    case SystemProperty.EntryName:
                        return entryInfo.Name;
                    case SystemProperty.EntryUuid:
                        return entryInfo.Uuid;
                    case SystemProperty.ParentId:
                        return folderInfo.Id;
                    case SystemProperty.ParentName:
                        return folderInfo.Name;
                    case SystemProperty.ParentUuid:
                        return folderInfo.Uuid;
                    case SystemProperty.UserName:
                        return session.UserName;
                    case SystemProperty.UserSid:
                        return session.UserIdentity.Value;
                    default:
                        // Any property not handled above, including ones a caller adds to a custom
                        // definition, raises NotSupportedException.
                        throw new NotSupportedException("systemProperty");
                }
            }

            /// <summary>
            /// Builds a FieldValue that carries the field's type, format, currency and pattern
            /// together with its value, so FieldValue.ToString(locale) can format it later.
            /// </summary>
            public FieldValue GetFieldValue(string objectType, string fieldName)
            {
                FieldValue fieldValue = new FieldValue();
                // The field metadata is looked up before objectType is checked, so an unsupported
                // object type still costs this lookup before it throws.
                var fieldInfo = Field.GetInfo(fieldName, session);
                fieldValue.type = fieldInfo.FieldType;
                fieldValue.format = fieldInfo.Format;
                fieldValue.currency = fieldInfo.Currency;
                fieldValue.formatpattern = fieldInfo.FormatPattern;

                // The object type is compared ignoring case, so "parent" and "PARENT" both read
                // from the parent folder.
                if (string.Compare(objectType, "PARENT", true) == 0)
                {
                    fieldValue.value = this.folderInfo.GetFieldValue(fieldName);
                }
                else if (string.Compare(objectType, "ENTRY", true) == 0)
                {
                    // Shortcut entries are refused for ENTRY lookups, and any object type other
                    // than PARENT or ENTRY is refused as well.
                    if (entryInfo.EntryType != EntryType.Shortcut)
                    {
                        fieldValue.value = this.entryInfo.GetFieldValue(fieldName);
                    }
                    else
                    {
                        throw new NotSupportedException(objectType);
                    }
                }
                else
                {
                    throw new NotSupportedException(objectType);
                }

                return fieldValue;
            }
        }

        /// <summary>
        /// Row i of TokenNames holds the localized names for TokenProperties[i];
        /// RegisterSystemTokens relies on both arrays having the same length and order.
        /// </summary>
        static SystemProperty[] TokenProperties = new SystemProperty[]
        {
            SystemProperty.Date,
            SystemProperty.Time,
            SystemProperty.DateTime,
            SystemProperty.GCount,
            SystemProperty.EntryId,
            SystemProperty.EntryName,
            SystemProperty.EntryUuid,
            SystemProperty.ParentId,
            SystemProperty.ParentName,
            SystemProperty.ParentUuid,
            SystemProperty.UserName,
            SystemProperty.UserSid 
        };

        /// <summary>
        /// Column j of TokenNames and entry j of LocalizedParent belong to language
        /// TokenLanguages[j]; the first entry is the empty language name that FindToken's last,
        /// locale-neutral pass looks up.
        /// </summary>
        static string[] TokenLanguages = new string[]
        {
            "", "zh-Hans", "zh-Hant", "pt", "it", "fr", "es", "ar", "vi", "tr"
        };

        /// <summary>
        /// Twelve rows of ten names each, one row per system property and one column per language
        /// in TokenLanguages.
        /// </summary>
        static string[][] TokenNames = new string[][]
        {
            new string[] { "date", "日期", "日期", "data", "data", "date", "fecha", "التاريخ", "ngày", "tarih"},
            new string[] { "time", "时间", "時間", "hora", "tempo", "heure", "hora", "الوقت", "giờ", "saat"},
            new string[] { "datetime", "日期时间", "日期時間", "datahora", "datatempo", "DateHeure", "fechahora", "تاريخ التاريخ_والوقت", "ngày_giờ", "tarihsaat"},
            new string[] { "gcount", "全局计数", "全域計數", "contagem_global", "conteggio_globale", "compte_global", "contador_global", "العدد_العام", "đếm_toàn_cục", "genelsayım"},
            new string[] { "id", "ID", "ID", "id", "id", "id", "id", "المعرف", "id", "id"},
            new string[] { "name", "名称", "名稱", "nome", "nome", "nom", "nombre", "الاسم", "tên", "ad"},
            new string[] { "uuid", "UUID", "UUID", "uuid", "uuid", "uuid", "uuid", "المعرف_العالمي_الفريد", "uuid", "uuid"},
            new string[] { "parentid", "父ID", "父ID", "id_do_pai", "id_padre", "id_du_parent", "id_padre", "معرف_الأصل", "id_cha_mẹ", "üstklasörid"},
            new string[] { "parentname", "父名称", "父名稱", "nome_do_pai", "nome_padre parent", "nom_du_parent", "nombre_padre", "إاسم_الأصل", "tên_cha_mẹ", "üstklasöradı"},
            new string[] { "parentuuid", "父UUID", "父UUID", "uuid_do_pai", "uuid_padre", "parentuuid", "uuid_padre", "معرف_الأصل_العالمي_الفري", "uuid_cha_mẹ", "üst_uuid"},
            new string[] { "username", "用户名", "使用者名稱", "nome_de_usuário", "nome_utente", "nom_utilisateur", "nombre_de_usuario", "اسم_المستخدم", "tên_người_dùng", "kullanıcıadı"},
            new string[] { "usersid", "用户SID", "使用者SID", "sid_de_usuário", "sid_utente", "sid_utilisateur", "sid_de_usuario", "معرف_أمان_المستخدم", "sid_người_dùng", "kullanıcıgid"},
        };

        /// <summary>
        /// Localized spellings of the parent token, aligned by index with TokenLanguages.
        /// </summary>
        static string[] LocalizedParent = new string[]
        {
            "parent", "父级", "父級", "pai", "padre", "parent", "padre", "الأصل", "cha_mẹ", "üstklasör"
        };

        

        /// <summary>
        /// Refuses entries that are new or not connected, because the context reads the parent
        /// folder, fields and session of a stored entry.
        /// </summary>
        public static ITokenSubstitutionContext GetDefaultContext(EntryInfo entryInfo)
        {
            if (entryInfo == null)
                throw new ArgumentNullException("entryInfo");
            if (entryInfo.IsNew)
                throw new InvalidOperationException("New objects don't support this operation.");
            if (!entryInfo.IsConnected)
                throw new NoConnectionException();

            return new DefaultSubstitutionContext(entryInfo);
        }

        /// <summary>
        /// Convenience overload for callers that do not need the list of replaced tokens.
        /// </summary>
        public string SubstituteTokens(string input, ITokenSubstitutionContext context, ILfLocale locale)
        {
            IList<KeyValuePair<string, int>> _replaceTokenList;
            return SubstituteTokens(input, context, locale, out _replaceTokenList);
        }

        /// <summary>
        /// Appends the definition after all existing ones, so it cannot override an earlier
        /// definition with the same name and syntax.
        /// </summary>
        public void RegisterToken(TokenDefinition tokenDef)
        {
            if(tokenDef == null)
                throw new ArgumentNullException("tokenDef");

            tokens.Add(tokenDef);
        }

        /// <summary>
        /// Null items are skipped instead of rejected; if enumerating the sequence throws, the
        /// items added before that point stay registered.
        /// </summary>
        public void RegisterTokens(IEnumerable<TokenDefinition> tokenDefs)
        {
            if (tokenDefs == null)
                throw new ArgumentNullException("tokenDefs");
            foreach (var tokenDef in tokenDefs)
            {
                if (tokenDef != null)
                    tokens.Add(tokenDef);
            }
        }

        /// <summary>
        /// Parser states: Dollar and Percent follow a lone marker, TokenName collects the name,
        /// PropertyName and PropertyNameQuote collect the part after ':', where a bracketed name
        /// ends at ']' and "]]" means a literal ']', and Format and FormatQuote collect the part
        /// after ';'.
        /// </summary>
        private enum ParseState
        {
            Normal,
            Dollar,
            Percent,
            TokenName,
            PropertyNameBegin,
            PropertyName,
            PropertyNameQuote,
            FormatBegin,
            Format,
            FormatQuote
        }

        /// <summary>
        /// Scans the input once and copies plain text, completed tokens and unknown tokens into the
        /// output as it goes. For example "Hi %(name)!" gives token "name", with an empty property
        /// and format, and "%(date;'dd.MM')" gives token "date" with format "dd.MM". The legacy
        /// $...$ form supports a property but no format, so ';' there is an ordinary character.
        /// </summary>
        public string SubstituteTokens(string input, ITokenSubstitutionContext context, ILfLocale locale,out IList<KeyValuePair<string,int>> replacedTokens)
        {
            if (input == null)
                throw new ArgumentNullException("input");
            if(context == null)
                throw new  ArgumentNullException("context");
            if(locale == null)
                throw new ArgumentNullException("locale");

            // Each entry pairs the exact token text with its start index in the input, not in the
            // output; for "Hi %(name)!" a replaced token is recorded as ("%(name)", 3).
            replacedTokens = new List<KeyValuePair<string, int>>();

            // Allocate a buffer that is as large as the input string.  Although it is theoretically possible,
            // output strings should almost never exceed the length of the input strings.
            StringBuilder output = new StringBuilder(input.Length);

            // Allocate a buffer that is large enough to handle typical property names and formats.  This
            // buffer is shared by the tokens within the substituted string.
            StringBuilder token = new StringBuilder(64);
            StringBuilder property = new StringBuilder(64);
            StringBuilder format = new StringBuilder(64);

            // isLegacy records which syntax opened the current token, since it decides which
            // closing character ends it and whether ';' starts a format.
            bool isLegacy = false;
            // Also reused for the format part, where it marks a format that started with a quote
            // character.
            bool isPropertyQuoted = false;
            bool isTokenReplaced = false;
            // Closing character of a quoted format as returned by GetAntiQuote, for example ']'
            // when the format begins with '['; '\0' when the format is not quoted.
            char formatChar = '\0';

            // Index of the opening '$' or '%' of the current token, used to copy the token text
            // literally when it cannot be replaced.
            int tokenStartPos = 0;

            ParseState state = ParseState.Normal;

            for (int i = 0; i < input.Length; i++)
            {
                switch (state)
                {
                    case ParseState.Normal:
                        // Markers are not copied yet; the next character decides whether they
                        // start a token, an escape or plain text.
                        if (input[i] == '$')
                        {
                            state = ParseState.Dollar;
                        }
                        else if (input[i] == '%')
                        {
                            state = ParseState.Percent;
                        }
                        else
                        {
                            output.Append(input[i]);
                        }
                        break;

                    case ParseState.Dollar:
                        // "$$" is an escape for a literal dollar sign.
                        if (input[i] == '$')
                        {
                            if (!WillEscapeOutput)
                            {
                                // Marks the output as changed because it is now shorter than the
                                // input, so the final string must be built from the buffer.
                                isTokenReplaced = true;
                                output.Append('$');
                            }
                            else
                            {
                                output.Append("$$");
                            }
                            state = ParseState.Normal;
                        }
                        else
                        {
                            // Any character other than '$' starts a legacy token name, and
                            // everything up to the next '$' is taken as the name or property. For
                            // "Cost $5 and $6" the name becomes "5 and ", which matches nothing,
                            // so "$5 and $" is copied unchanged.
                            token.Append(input[i]);
                            tokenStartPos = i - 1;
                            property.Length = 0;
                            format.Length = 0;
                            isLegacy = true;
                            state = ParseState.TokenName;
                        }
                        break;

                    case ParseState.Percent:
                        if (input[i] == '%')
                        {
                            if (!WillEscapeOutput)
                            {
                                isTokenReplaced = true;
                                output.Append('%');
                            }
                            else
                            {
                                output.Append("%%");
                            }
                            state = ParseState.Normal;
                        }
                        else if (input[i] == '(')
                        {
                            // The token text starts at the '%' before the '(', so a failed
                            // replacement can copy "%(" back as well.
                            tokenStartPos = i - 1;
                            token.Length = 0;
                            property.Length = 0;
                            format.Length = 0;
                            isLegacy = false;
                            state = ParseState.TokenName;
                        }
                        else
                        {
                            // A '%' not followed by '%' or '(' is plain text, and the following
                            // character is copied with it without being examined, so "%$a$" yields
                            // "%$a$" literally rather than a legacy token.
                            output.Append('%');
                            output.Append(input[i]);
                            state = ParseState.Normal;
                        }
                        break;

                    case ParseState.TokenName:
                        if (input[i] == ':')
                        {
                            // A ':' ends the name; what follows is the property, for example the
                            // field name in %(parent:Title).
                            state = ParseState.PropertyNameBegin;
                        }
                        else if (input[i] == ';' && !isLegacy)
                        {
                            state = ParseState.FormatBegin;
                        }
                        else if ((input[i] == '$' && isLegacy) || (input[i] == ')' && !isLegacy))
                        {
                            if (property.Length != 0 || format.Length != 0)
                                throw new NotSupportedException();

                            // The token is complete; ReplaceToken appends the formatted value to
                            // the output and returns false when no definition matches or the value
                            // source cannot be used.
                            if (ReplaceToken(locale, context, isLegacy, token.ToString(), property.ToString(), format.ToString(), output))
                            {
                                isTokenReplaced = true;
                                replacedTokens.Add(new KeyValuePair<string,int>(input.Substring(tokenStartPos, i-tokenStartPos+1),tokenStartPos));
                            }
                            else
                            {
                                // Unmatched tokens are copied exactly as written, markers
                                // included.
                                output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            }

                            state = ParseState.Normal;
                            // Clears the name buffer so the next token starts empty.
                            token.Length = 0;
                        }
                        else
                        {
                            token.Append(input[i]);
                        }
                        break;

                    case ParseState.PropertyNameBegin:
                        if (property.Length != 0)
                            throw new NotSupportedException();

                        // A '[' opens a bracketed property name, inside which ';', ')' and '$' are
                        // ordinary characters; an immediate ';' or closing marker means an empty
                        // property.
                        if (input[i] == '[')
                        {
                            isPropertyQuoted = true;
                            state = ParseState.PropertyName;
                        }
                        else if (input[i] == ';' && !isLegacy)
                        {
                            state = ParseState.FormatBegin;
                        }
                        else if ((input[i] == '$' && isLegacy) || (input[i] == ')' && !isLegacy))
                        {
                            if (property.Length != 0 || format.Length != 0)
                                throw new NotSupportedException();

                            if (ReplaceToken(locale, context, isLegacy, token.ToString(), property.ToString(), format.ToString(), output))
                            {
                                isTokenReplaced = true;
                                replacedTokens.Add(new KeyValuePair<string, int>(input.Substring(tokenStartPos, i - tokenStartPos + 1), tokenStartPos));
                            }
                            else
                            {
                                output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            }

                            state = ParseState.Normal;
                            token.Length = 0;
                        }
                        else
                        {
                            // The first character of an unbracketed property; it ends at the first
                            // ';' in the new syntax or at the closing marker.
                            isPropertyQuoted = false;
                            property.Append(input[i]);
                            state = ParseState.PropertyName;
                        }
                        break;

                    case ParseState.PropertyName:
                        if (input[i] == ']' && isPropertyQuoted)
                        {
                            state = ParseState.PropertyNameQuote;
                        }
                        else if (input[i] == ';' && !isLegacy && !isPropertyQuoted)
                        {
                            state = ParseState.FormatBegin;
                        }
                        else if (!isPropertyQuoted && ((input[i] == '$' && isLegacy) || (input[i] == ')' && !isLegacy)))
                        {
                            if (format.Length != 0)
                                throw new NotSupportedException();

                            if (ReplaceToken(locale, context, isLegacy, token.ToString(), property.ToString(), format.ToString(), output))
                            {
                                isTokenReplaced = true;
                                replacedTokens.Add(new KeyValuePair<string, int>(input.Substring(tokenStartPos, i - tokenStartPos + 1), tokenStartPos));
                            }
                            else
                            {
                                output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            }

                            state = ParseState.Normal;
                            token.Length = 0;
                        }
                        else 
                        {
                            property.Append(input[i]);
                        }
                        break;

                    // Reached after a ']' inside a bracketed property: another ']' is an escaped
                    // bracket, otherwise the property is finished. For %(parent:[A]]B]) the
                    // property becomes "A]B".
                    case ParseState.PropertyNameQuote:
                        if (!isPropertyQuoted)
                            throw new NotSupportedException();

                        if (input[i] == ']')
                        {
                            property.Append(']');
                            state = ParseState.PropertyName;
                        }
                        else if (input[i] == ';' && !isLegacy)
                        {
                            state = ParseState.FormatBegin;
                        }
                        else if ((input[i] == '$' && isLegacy) || (input[i] == ')' && !isLegacy))
                        {
                            if (format.Length != 0)
                                throw new NotSupportedException();
                            if (ReplaceToken(locale, context, isLegacy, token.ToString(), property.ToString(), format.ToString(), output))
                            {
                                isTokenReplaced = true;
                                replacedTokens.Add(new KeyValuePair<string, int>(input.Substring(tokenStartPos, i - tokenStartPos + 1), tokenStartPos));
                            }
                            else
                            {
                                output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            }

                            state = ParseState.Normal;
                            token.Length = 0;
                        }
                        else
                        {
                            if (format.Length != 0)
                                throw new NotSupportedException();

                            // Any other character after the closing ']' makes the token malformed,
                            // so its text up to here is copied literally and no replacement
                            // happens.
                            output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            state = ParseState.Normal;
                        }
                        break;

                    // The first character after ';' decides whether the format is quoted; the
                    // quote character itself is not stored in the format.
                    case ParseState.FormatBegin:
                        if (format.Length != 0 || isLegacy)
                            throw new NotSupportedException();

                        // Assigns formatChar as a side effect, which becomes '\0' when the
                        // character is not a quote, so this single call both tests and remembers
                        // the closing character.
                        if ((formatChar = GetAntiQuote(input[i])) != 0)
                        {
                            isPropertyQuoted = true;
                            state = ParseState.Format;
                        }
                        else if (input[i] == ')')
                        {
                            // "%(name;)" ends with an empty format, which makes the Format helpers
                            // use the locale's default pattern.
                            if (ReplaceToken(locale, context, isLegacy, token.ToString(), property.ToString(), format.ToString(), output))
                            {
                                isTokenReplaced = true;
                                replacedTokens.Add(new KeyValuePair<string, int>(input.Substring(tokenStartPos, i - tokenStartPos + 1), tokenStartPos));
                            }
                            else
                            {
                                output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            }

                            state = ParseState.Normal;
                            token.Length = 0;
                        }
                        else
                        {
                            // An unquoted format starts with this character and runs until ')'.
                            format.Append(input[i]);
                            isPropertyQuoted = false;
                            state = ParseState.Format;
                        }
                        break;

                    case ParseState.Format:
                        if (isLegacy || (isPropertyQuoted && formatChar == 0))
                            throw new NotSupportedException();

                        // Inside a quoted format the closing quote does not end the format yet;
                        // FormatQuote looks at the next character to tell an escaped quote from
                        // the end of the quotes.
                        if (isPropertyQuoted && input[i] == formatChar)
                        {
                            state = ParseState.FormatQuote;
                        }
                        else if (input[i] == ')')
                        {
                            if (ReplaceToken(locale, context, isLegacy, token.ToString(), property.ToString(), format.ToString(), output))
                            {
                                isTokenReplaced = true;
                                replacedTokens.Add(new KeyValuePair<string, int>(input.Substring(tokenStartPos, i - tokenStartPos + 1), tokenStartPos));
                            }
                            else
                            {
                                output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            }

                            state = ParseState.Normal;
                            token.Length = 0;
                        }
                        else
                        {
                            format.Append(input[i]);
                        }
                        break;

                    // Reached after a closing quote: a doubled quote adds one literal quote, so
                    // "'dd''MM'" gives the format "dd'MM", and ')' ends the token.
                    case ParseState.FormatQuote:
                        if (isLegacy || !isPropertyQuoted || formatChar == 0)
                            throw new NotSupportedException();

                        if (input[i] == formatChar)
                        {
                            format.Append(formatChar);
                            state = ParseState.Format;
                        }
                        else if (input[i] == ')')
                        {
                            if (ReplaceToken(locale, context, isLegacy, token.ToString(), property.ToString(), format.ToString(), output))
                            {
                                isTokenReplaced = true;
                                replacedTokens.Add(new KeyValuePair<string, int>(input.Substring(tokenStartPos, i - tokenStartPos + 1), tokenStartPos));
                            }
                            else
                            {
                                output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            }

                            state = ParseState.Normal;
                            token.Length = 0;
                        }
                        else
                        {
                            // Any other character after the closing quote makes the token
                            // malformed, so its text so far is copied literally.
                            output.Append(input, tokenStartPos, i - tokenStartPos + 1);
                            state = ParseState.Normal;
                        }
                        break;
                }
            }

            // If no tokens were replaced, it's safe to return the input string as is.
            if (!isTokenReplaced)
                return input;

            // If we have a trailing dollar sign or percent sign, we need to account for it.
            if (state == ParseState.Dollar)
            {
                // A '$' at the very end of the input was left pending in the Dollar state; it is
                // written here as plain text.
                output.Append('$');
            }
            else if (state == ParseState.Percent)
            {
                // Likewise a trailing '%', as in "%(date) 100%", which is written out after the
                // loop ends.
                output.Append('%');
            }
            else if (state != ParseState.Normal)
            {
                // Otherwise, if we have a partial token name at the end of the input, we need to append
                // the partial token to the output.
                if (tokenStartPos == 0)
                    throw new NotSupportedException();

                // An unfinished token at the end, such as "%(name" with no ')', is copied
                // literally from its opening marker to the end of the input.
                output.Append(input, tokenStartPos, input.Length - tokenStartPos);
            }

            return output.ToString();
        }

        /// <summary>
        /// Shallow copy through the copy constructor: a separate definition list, but shared
        /// definitions and session.
        /// </summary>
        public object Clone()
        {
            return new TokenSubstituter(this);
        }

        /// <summary>
        /// Adds 26 definitions: a %(...) and a $...$ definition for each of the twelve system
        /// properties, and the same pair for the parent field token. Calling it twice adds
        /// duplicates, which are harmless because the earlier copies always match first.
        /// </summary>
        public void RegisterSystemTokens()
        {
            for (int i = 0; i < TokenNames.Length; i++)
            {
                var tok = new TokenDefinition()
                {
                    Format = TokenFormat.PercentSign,
                    SourceLocation = TokenSource.SystemProperty,
                    SourceValue = TokenProperties[i],
                };

                int j;
                for (j = 0; j < TokenLanguages.Length; j++)
                {
                    // Registers every localized spelling under its language name, the first column
                    // under the empty language name used by the neutral lookup.
                    tok.AddName(TokenNames[i][j], TokenLanguages[j]);
                }

                tokens.Add(tok);

                // The clone is made after the names are added, and only its Format is changed,
                // because FindToken requires the definition's format to agree with the syntax used
                // in the text.
                TokenDefinition tok2 = (TokenDefinition)tok.Clone();
                tok2.Format = TokenFormat.DollarSign;

                tokens.Add(tok2);
            }

            {

                // The parent token reads a field of the parent folder whose name comes from the
                // token's property part, as in %(parent:Title) or $parent:Title$.
                var tok = new TokenDefinition()
                {
                    Format = TokenFormat.PercentSign,
                    SourceLocation = TokenSource.VariableTemplateField,
                    ObjectType = "PARENT",
                };

                tok.AddName("parent");
                {

                    int i;
                    for (i = 0; i < TokenLanguages.Length; i++)
                    {
                        tok.AddName(LocalizedParent[i], TokenLanguages[i]);
                    }

                    tokens.Add(tok);

                    var tok2 = (TokenDefinition)tok.Clone();
                    tok2.Format = TokenFormat.DollarSign;

                    tokens.Add(tok2);
                }
            }
        }

        /// <summary>
        /// Finds a matching definition, obtains its value from a callback, a fixed value or the
        /// context, formats it according to the value's runtime type and appends the result to
        /// output. Returns false, leaving output untouched, when nothing matches or the source kind
        /// is not handled.
        /// </summary>
        private bool ReplaceToken(ILfLocale locale, ITokenSubstitutionContext context, bool isLegacy, string token, string propName, string format, StringBuilder output)
        {
            TokenDefinition foundToken = null;
            // All three locale passes are tried on one definition before moving to the next, so an
            // earlier definition that matches only under the neutral name beats a later one that
            // matches the exact locale.
            for (int i = 0; i < tokens.Count; i++)
            {
                // First pass is an exact match on locale.
                bool isMatch = false;

                if (!string.IsNullOrEmpty(locale.LocaleName))
                {
                    isMatch = FindToken(tokens[i], token, isLegacy, locale.LocaleName);
                }
                if (!isMatch && !string.IsNullOrEmpty(locale.TokenSpelling))
                {
                    isMatch = FindToken(tokens[i], token, isLegacy, locale.TokenSpelling);
                }
                if (!isMatch)
                {
                    isMatch = FindToken(tokens[i], token, isLegacy, "");
                }
                if (isMatch)
                {
                    foundToken = tokens[i];
                    break;
                }
            }

            if (foundToken == null)
                return false;

            object value;
            string objectType;

            // A Delegate definition without a callback falls into the switch, which has no
            // Delegate case, so the token is left unreplaced.
            if (foundToken.SourceLocation == TokenSource.Delegate && foundToken.CustomCallback != null)
            {
                value = foundToken.CustomCallback(token, propName);
            }
            else
            {
                objectType = foundToken.ObjectType;
                switch (foundToken.SourceLocation)
                {
                    case TokenSource.FixedString:
                        // A fixed value is used as is and then formatted by its type below, so a
                        // fixed number is still formatted as a number.
                        value = foundToken.SourceValue;
                        break;
                    case TokenSource.SystemProperty:
                        value = context.GetSystemProperty((SystemProperty)foundToken.SourceValue);
                        break;
                    case TokenSource.FixedTemplateField:
                        // A fixed template field names its field in SourceValue, while a variable
                        // template field takes the field name from the token's property part.
                        value = context.GetFieldValue(objectType, (string)foundToken.SourceValue);
                        break;
                    case TokenSource.VariableTemplateField:
                        value = context.GetFieldValue(objectType, propName);
                        break;
                    default:
                        return false;
                }
            }



            string formattedOutput;
            var outputType = value.GetType();


            // Every numeric type listed here, floating point and decimal included, goes through
            // FormatInt; types not listed, such as byte, fall through to plain ToString.
            if (outputType == typeof(int) ||
                outputType == typeof(uint) ||
                outputType == typeof(Int16) || outputType == typeof(UInt16) ||
                outputType == typeof(float) ||
                outputType == typeof(double) ||
                outputType == typeof(Int64) || outputType == typeof(UInt64) ||
                outputType == typeof(decimal))
            {
                formattedOutput = FormatInt(locale, format, value);
            }
            else if (outputType == typeof(string) ||
                outputType == typeof(char) ||
                outputType == typeof(Guid))
            {
                // Strings, characters and GUIDs ignore any format given in the token.
                formattedOutput = value.ToString();
            }
            else if (outputType == typeof(DateTime))
            {
                // Context values are in UTC and are converted to the locale's local time before
                // formatting.
                value = locale.ToLocalTime((DateTime)value);

                // Only the Date system property gets the short date default; DateTime and any
                // other DateTime value default to short date and time.
                if (foundToken.SourceLocation == TokenSource.SystemProperty && (SystemProperty)foundToken.SourceValue == SystemProperty.Date)
                {
                    formattedOutput = FormatDate(locale, format, (DateTime)value);
                }
                else
                {
                    formattedOutput = FormatDateTime(locale, format, (DateTime)value);
                }
            }
            else if (outputType == typeof(TimeOfDay))
            {
                value = locale.ToLocalTime((TimeOfDay)value);
                formattedOutput = FormatTime(locale, format, (TimeOfDay)value);
            }
            else if (outputType == typeof(FieldValue))
            {
                FieldValue fieldValue = (FieldValue)value;
                // Field values format themselves with the metadata gathered by GetFieldValue, so a
                // format given in the token is not applied.
                formattedOutput = fieldValue.ToString(locale);
            }
            else
            {
                formattedOutput = value.ToString();
            }

            // Doubling the markers lets the output be substituted again later without its values
            // being read as tokens; for example "50%" becomes "50%%", which a later pass with
            // escaping off turns back into "50%".
            if (WillEscapeOutput)
            {
                formattedOutput = formattedOutput.Replace("%", "%%");
                formattedOutput = formattedOutput.Replace("$", "$$");
                output.Append(formattedOutput);
            }
            else
            {
                output.Append(formattedOutput);
            }

            return true;
        }

        /// <summary>
        /// Matches when the definition accepts the given locale, one of its names for the locale it
        /// reports back equals the token ignoring case, and its format agrees with the syntax,
        /// DollarSign for $...$ and PercentSign for %(...).
        /// </summary>
        private static bool FindToken(TokenDefinition tokenDef, string token, bool isLegacy, string localeName)
        {
            string outLocaleName ="";
            if (tokenDef.DoesLocaleMatch(localeName, out outLocaleName))
            {
                bool found = false;
                foreach (string name in tokenDef.GetNames(outLocaleName))
                {
                    if (string.Compare(name, token, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        found = true;
                        break;
                    }
                }

                if (found && (tokenDef.Format == TokenFormat.DollarSign) == isLegacy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the character that closes a quoted format; '\0' means the character does not
        /// open a quote.
        /// </summary>
        private static char GetAntiQuote(char ch)
        {
            switch (ch)
            {
                // If the quote is the same character, return it.
                case '\'': return ch;
                case '\"': return ch;

                // If the quote is an opening bracket, return the closing bracket.
                case '[': return ']';

                // Otherwise, return null.
                default: return '\0';
            }
        }

        /// <summary>
        /// Formats any numeric value; an empty format uses the locale's general number format,
        /// otherwise the text after ';' is passed to the locale as a custom pattern.
        /// </summary>
        private static string FormatInt(ILfLocale locale, string format, object value)
        {
            if (format.Length == 0)
            {
                return locale.Format(value, LocaleFormat.GeneralNumber);
            }
            else
            {
                return locale.FormatCustom(value, format);
            }
        }

        /// <summary>
        /// Used only for the Date system property; an empty format gives the locale's short date.
        /// </summary>
        private static string FormatDate(ILfLocale locale, string format, DateTime date)
        {
            if (format.Length == 0)
            {
                return locale.Format(date, LocaleFormat.ShortDate);
            }
            else
            {
                return locale.FormatCustom(date, format);
            }
        }

        /// <summary>
        /// An empty format gives the locale's short date and time, otherwise the custom pattern is
        /// used.
        /// </summary>
        private static string FormatDateTime(ILfLocale locale, string format, DateTime dateTime)
        {
            if (format.Length == 0)
            {
                return locale.Format(dateTime, LocaleFormat.ShortDateTime);
            }
            else
            {
                return locale.FormatCustom(dateTime, format);
            }
        }

        /// <summary>
        /// An empty format gives the locale's short time, otherwise the custom pattern is used.
        /// </summary>
        private static string FormatTime(ILfLocale locale, string format, TimeOfDay time)
        {
            if (format.Length == 0)
            {
                return locale.Format(time, LocaleFormat.ShortTime);
            }
            else
            {
                return locale.FormatCustom(time, format);
            }
        }
    }
}
