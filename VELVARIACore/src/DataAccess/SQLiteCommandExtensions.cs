/*
 * Substitutes parameter values into an SQLiteCommand's text as SQL literals rather than binding
 * them. SetParamValue turns a value into literal text and passes it to ReplaceParam, which scans
 * the SQL once, copying quoted sections untouched and replacing only whole-token matches of the
 * parameter name.
 */
using SQLite;
using System;
using System.Text;

namespace VELVARIA.Core.DataAccess
{
    internal static class SQLiteCommandExtensions
    {
        /// <summary>
        /// Formatting depends on runtime type. Strings, decimals and Guids are single-quoted with
        /// embedded quotes doubled. Byte arrays become a quoted, hyphenated hex string. A DateTime
        /// becomes its tick count. Anything else, such as an int, is inserted unquoted as its
        /// ToString text.
        /// </summary>
        public static void SetParamValue(this SQLiteCommand cmd, string nm, object val)
        {
            if (val != null)
            {
                var res = val.ToString();
                Type type = val.GetType();

                var typeName = type.ToString();
                if (typeName == "System.Byte[]")
                {
                    const string hexFormat = "'{0}'";
                    res = String.Format(hexFormat, BitConverter.ToString((byte[])val));
                }
                else
                {
                    if (typeName == "System.String" || typeName == "System.Decimal" || typeName == "System.Guid")
                        res = "'" + res.Replace("'", "''") + "'";
                    else if (type == typeof(DateTime))
                    {
                        const string longFormat = "{0}";
                        res = String.Format(longFormat, ((DateTime)val).Ticks);
                    }
                }
                // The @ prefix is added here, so callers pass the bare name.
                cmd.CommandText = ReplaceParam(cmd.CommandText, "@" + nm, res);
            }
            else
                cmd.CommandText = ReplaceParam(cmd.CommandText, "@" + nm, "NULL");
        }

        private static string ReplaceParam(string sql, string token, string value)
        {
            var sb = new StringBuilder(sql.Length);
            char quote = '\0';
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                // Inside quotes every character is copied unchanged. A doubled '' closes and at
                // once reopens the quote, so escaped quotes stay inside it.
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                    sb.Append(c);
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    sb.Append(c);
                    i++;
                }
                else if (string.CompareOrdinal(sql, i, token, 0, token.Length) == 0 && !IsIdentChar(sql, i + token.Length))
                {
                    // The match is whole-token only. With token @a, the text @a=1 is replaced, but
                    // @ab is left alone because b is an identifier character.
                    sb.Append(value);
                    i += token.Length;
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        private static bool IsIdentChar(string sql, int index)
        {
            return index < sql.Length && (char.IsLetterOrDigit(sql[index]) || sql[index] == '_');
        }
    }
}
