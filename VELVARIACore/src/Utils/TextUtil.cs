/*
 * Static string helpers: deterministic Guids from text or bytes via SHA-256, keys built by
 * concatenating argument values, case-aware substring replacement and shortening of full names to
 * initials. It also covers SecureString conversion, table-based transliteration between Cyrillic
 * and Latin, passport number conversion, UTF-8 BOM detection, extraction of an executable path
 * from a command line and a character substitution for document numbers. The methods keep no
 * shared state, and each character table is built anew on every call. Both passport conversions
 * end in ConvertLatinToCyrillic for the letters left after digraphs are replaced.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security;
using Ninject;
using System.Text;
using System.Text.RegularExpressions;

namespace VELVARIA.Core.Utils
{
	public static class TextUtil
    {
        /// <summary>
        /// Получения GUID из строки
        /// </summary>
        /// <param name="strData">Строка</param>
        /// <returns></returns>
        public static Guid GetGuidFromString(string strData)
        {
            // The string is encoded with code page 1251 before hashing, so the same text always
            // gives the same Guid.
            byte[] byteData = System.Text.Encoding.GetEncoding(1251).GetBytes(strData);
            return GenerateGuidFromByteArray(byteData);
        }

        /// <summary>
        /// Преобразование массива байта в гуид
        /// </summary>
        /// <param name="inputBytes">массив байт</param>
        /// <returns></returns>
        public static Guid GenerateGuidFromByteArray(byte[] inputBytes)
        {
            try
            {
                if (inputBytes == null)
                {
                    return Guid.Empty;
                }

                using (var sha = SHA256.Create())
                {
                    // The Guid is the first 16 of the 32 SHA-256 hash bytes, so equal inputs
                    // always map to equal Guids; a null array gives Guid.Empty instead.
                    var hashBytes = sha.ComputeHash(inputBytes);

                    byte[] newGuid = new byte[16];
                    Array.Copy(hashBytes, newGuid, 16);
                    return new Guid(newGuid);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and answered with a random Guid, so the result is then no
                // longer repeatable for that input.
                Logger.LogError(ex.Message);
                return Guid.NewGuid();
            }
        }

        /// <summary>
        /// Concatenates the string forms of all non-null arguments with no separator, writing byte
        /// arrays as Base64. A null array or no arguments gives an empty string. Example: ("a", 5,
        /// new byte[] {1, 2}) gives "a5AQI=".
        /// </summary>
        public static string GetMultyPrmKey(params Object[] args)
        {
            var strBld = new StringBuilder();
            if (args != null)
            {
                foreach (var a in args)
                {
                    if (a != null)
                    {
                        // The exact-type check matters because ToString on a byte array returns
                        // only its type name.
                        if (a.GetType() == typeof(byte[]))
                        {
                            strBld.Append(Convert.ToBase64String((byte[])a));
                        }
                        else
                        {
                            strBld.Append(a.ToString());
                        }
                    }
                }
            }
            return strBld.ToString();
        }

        /// <summary>
        /// Replaces every occurrence of oldValue using the given comparison, so the search can
        /// ignore case, and a null or empty newValue removes the matches. A null or empty str or
        /// oldValue is returned unchanged, and any exception returns the input as given.
        /// </summary>
        public static string StringReplace(string str, string oldValue, string newValue, StringComparison comparisonType)
        {
            if (str == null || str.Length == 0 || oldValue == null || oldValue.Length == 0)
            {
                return str;
            }

            string orig = str;
            try
            {
                // Prepare string builder for storing the processed string.
                // Note that StringBuilder has a better performance than String class.
                System.Text.StringBuilder resultStringBuilder = new System.Text.StringBuilder(str.Length);

                // Analyze the replacement: replace or remove.
                bool isReplacementNullOrEmpty = string.IsNullOrEmpty(newValue);

                // Replace all values.
                int foundAt;
                int startSearchFromIndex = 0;
                // Trace with str "aXbx", oldValue "x", newValue "-" and OrdinalIgnoreCase: a match
                // at 1 appends "a-" and moves to 2. A match at 3 appends "b-" and moves to 4,
                // which equals the length, so "a-b-" is returned at once.
                while ((foundAt = str.IndexOf(oldValue, startSearchFromIndex, comparisonType)) != -1)
                {
                    // Append all characters until the found replacement.
                    int charsUntilReplacment = foundAt - startSearchFromIndex;
                    bool isNothingToAppend = charsUntilReplacment == 0;
                    if (!isNothingToAppend)
                    {
                        resultStringBuilder.Append(str, startSearchFromIndex, charsUntilReplacment);
                    }

                    // Process the replacement.
                    if (!isReplacementNullOrEmpty)
                    {
                        resultStringBuilder.Append(newValue);
                    }

                    // Prepare start index for the next search.
                    // This needed to prevent infinite loop, otherwise method always start search
                    // from the start of the string. For example: if an oldValue == "EXAMPLE", newValue == "example"
                    // and comparisonType == "any ignore case" will conquer to replacing:
                    // "EXAMPLE" to "example" to "example" to "example" … infinite loop.
                    startSearchFromIndex = foundAt + oldValue.Length;
                    if (startSearchFromIndex == str.Length)
                    {
                        // It is end of the input string: no more space for the next search.
                        // The input string ends with a value that has already been replaced.
                        // Therefore, the string builder with the result is complete and no further action is required.
                        return resultStringBuilder.ToString();
                    }
                }

                // Append the last part to the result.
                int charsUntilStringEnd = str.Length - startSearchFromIndex;
                // Otherwise the text after the last match, or the whole string when nothing
                // matched, is copied.
                resultStringBuilder.Append(str, startSearchFromIndex, charsUntilStringEnd);

                return resultStringBuilder.ToString();
            }
            catch
            {
                str = orig;
            }
            return str;
        }

        /// <summary>
        /// При вставки в документ - сокращаем ФИО
        /// </summary>
        /// <param name="fio"></param>
        /// <returns></returns>
        public static string GenerateFIO(string fio)
        {
            // Null, empty or blank input gets a fixed placeholder name.
            if (string.IsNullOrWhiteSpace(fio))
            {
                return "Невідомий";
            }

            // Text containing that marker word or a double quote is returned as is, without
            // shortening.
            if (fio.Contains("Печатка") || fio.Contains("\""))
            {
                return fio;
            }

            var words = fio.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A single word has nothing to shorten and is returned unchanged.
            if (words == null || words.Length < 2)
            {
                return fio;
            }

            // The first word is kept whole, and each later word becomes its upper-cased first
            // letter and a dot; words with parentheses are skipped. Example: "Aaa bbb (ccc) Ddd"
            // gives "Aaa B. D.".
            var sb = new System.Text.StringBuilder(words[0]);
            for (int i = 1; i < words.Length; i++)
            {
                var word = words[i];
                if (string.IsNullOrWhiteSpace(word) || word.Contains("(") || word.Contains(")"))
                {
                    continue;
                }

                sb.Append(" ");
                sb.Append(word.ToUpper()[0]);
                sb.Append(".");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Преобразование из SecureString в String
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ConvertSecureStringToString(SecureString value)
        {
            // The BSTR copy of the secret lives in unmanaged memory, so the finally block frees it
            // even if building the managed string fails. The returned string itself stays in
            // managed memory.
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToBSTR(value);
                return Marshal.PtrToStringBSTR(valuePtr);
            }
            finally
            {
                Marshal.FreeBSTR(valuePtr);
            }
        }

        /// <summary>
        /// Преобразование из string в SecureString.
        /// </summary>
        /// <param name="password">string для преобразования</param>
        /// <returns>Полученный SecureString</returns>
        public static SecureString ConvertToSecureString(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // Characters are copied one by one into a new SecureString that the caller owns; it is
            // not made read-only.
            SecureString securePassword = new SecureString();

            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }

            return securePassword;
        }

        /// <summary>
        /// Преобразование кириллицы в латинский алфавит
        /// </summary>
        /// <param name="strUkr"></param>
        /// <returns></returns>
        public static string ConvertCyrillicToLatin(string strUkr)
        {
            StringBuilder sbEng = new StringBuilder();

            // Null or empty input gives an empty string.
            if (!string.IsNullOrEmpty(strUkr))
            {
                // Input is upper-cased first, so the table needs only capital letters.
                // Multi-letter results keep their lowercase tail, and unmapped characters stay
                // upper-cased. Example: "Щука 1" becomes "ShchUKA 1".
                strUkr = strUkr.ToUpper();
                Dictionary<string, string> charTable = new Dictionary<string, string>();
                charTable.Add("Ё", "E");
                charTable.Add("Э", "E");
                charTable.Add("Й", "Y");
                charTable.Add("Ц", "Ts");
                charTable.Add("У", "U");
                charTable.Add("К", "K");
                charTable.Add("Е", "E");
                charTable.Add("Н", "N");
                charTable.Add("Г", "H");
                charTable.Add("Ґ", "G");
                charTable.Add("Ш", "Sh");
                charTable.Add("Щ", "Shch");
                charTable.Add("З", "Z");
                charTable.Add("Х", "Kh");
                // Letters mapped to an empty string are dropped from the output.
                charTable.Add("Ъ", "");
                charTable.Add("Ф", "F");
                charTable.Add("Ы", "I");
                charTable.Add("В", "V");
                charTable.Add("А", "A");
                charTable.Add("П", "P");
                charTable.Add("Р", "R");
                charTable.Add("О", "O");
                charTable.Add("Л", "L");
                charTable.Add("Д", "D");
                charTable.Add("Ж", "Zh");
                charTable.Add("Я", "Ya");
                charTable.Add("Ч", "Ch");
                charTable.Add("С", "S");
                charTable.Add("М", "M");
                charTable.Add("И", "Y");
                charTable.Add("Т", "T");
                charTable.Add("Ь", "");
                charTable.Add("Б", "B");
                charTable.Add("Ю", "Yu");
                charTable.Add("Ї", "Yi");
                charTable.Add("І", "I");
                charTable.Add("Є", "Ye");

                for (int idx = 0; idx < strUkr.Length; idx++)
                {
                    string repl;
                    if (charTable.TryGetValue(strUkr[idx].ToString(), out repl))
                    {
                        sbEng.Append(repl);
                    }
                    else
                    {
                        sbEng.Append(strUkr[idx]);
                    }
                }
            }

            return sbEng.ToString();
        }

        public static string ConvertLatinPassport(string str)
        {
            // Only strings of 2 to 8 Latin letters followed by exactly 6 digits are converted.
            // Anything else, such as Cyrillic text or shorter numbers, comes back unchanged, and a
            // null string makes Regex throw.
            if (Regex.IsMatch(str, @"^[a-zA-Z]{2,8}[0-9]{6}$"))
            {
                // Exactly two letters are converted letter by letter, e.g. "AB123456" becomes
                // "АБ123456" in Cyrillic. Longer letter runs go through the digraph-aware
                // conversion.
                if (Regex.IsMatch(str, @"^[a-zA-Z]{2}[0-9]{6}$"))
                {
                    return ConvertLatinToCyrillic(str);
                }
                return ConvertLatinPassportEx(str);
            }

            return str;
        }

        /// <summary>
        /// You can find this table here:
        /// http://www.foreign.gov.ua/consular/passport/translit
        /// (Version published on 29.10.2009)
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ConvertLatinPassportEx(string str)
        {
            // Digraphs are replaced only where they start at the first or second character,
            // because every pattern is anchored with ^ or ^(.); the rest is then converted letter
            // by letter. An all-uppercase string and a mixed-case one use separate pattern sets,
            // since the mixed-case patterns match only a capital followed by lowercase.
            string result = str.Trim();

            // Longer sequences are tried before two-letter ones so that SHCH is not taken as SH
            // followed by CH. Each replacement shortens the string, so a digraph right after a new
            // Cyrillic letter can still match the ^(.) patterns. Example: "ZHUK" becomes "ЖUK"
            // here and "ЖУК" after ConvertLatinToCyrillic.
            if (result == result.ToUpper())
            {
                // 3 letters first
                result = Regex.Replace(result, "^SHCH", "Щ");
                result = Regex.Replace(result, "^ZGH", "ЗГ");

                // 2 letters middle
                result = Regex.Replace(result, "^ZH", "Ж");
                result = Regex.Replace(result, "^SH", "Ш");
                result = Regex.Replace(result, "^KH", "Х");
                result = Regex.Replace(result, "^TS", "Ц");
                result = Regex.Replace(result, "^CH", "Ч");
                result = Regex.Replace(result, "^YU", "Ю");
                result = Regex.Replace(result, "^YA", "Я");

                // after first letter
                // 3 letters first
                result = Regex.Replace(result, "^(.)SHCH", "$1Щ");
                result = Regex.Replace(result, "^(.)ZGH", "$1ЗГ");

                // 2 letters middle
                result = Regex.Replace(result, "^(.)ZH", "$1Ж");
                result = Regex.Replace(result, "^(.)SH", "$1Ш");
                result = Regex.Replace(result, "^(.)KH", "$1Х");
                result = Regex.Replace(result, "^(.)TS", "$1Ц");
                result = Regex.Replace(result, "^(.)CH", "$1Ч");
                result = Regex.Replace(result, "^(.)YU", "$1Ю");
                result = Regex.Replace(result, "^(.)YA", "$1Я");

                // 1 letter last       
                result = Regex.Replace(result, "^(.)IU", "$1Ю");
                result = Regex.Replace(result, "^(.)IA", "$1Я");
            }
            else
            {
                // 3 letters first
                result = Regex.Replace(result, "^Shch", "Щ");

                // 2 letters middle
                result = Regex.Replace(result, "^Zh", "Ж");
                result = Regex.Replace(result, "^Sh", "Ш");
                result = Regex.Replace(result, "^Kh", "Х");
                result = Regex.Replace(result, "^Ts", "Ц");
                result = Regex.Replace(result, "^Ch", "Ч");
                result = Regex.Replace(result, "^Yu", "Ю");
                result = Regex.Replace(result, "^Ya", "Я");
                // At the start, Ye and Yi become Є and Ї; the ^(.) rules below do the same after
                // the first character.
                result = Regex.Replace(result, "^Ye", "Є");
                result = Regex.Replace(result, "^Yi", "Ї");

                // after first letter
                // 3 letters first
                result = Regex.Replace(result, "^(.)Shch", "$1Щ");

                // 2 letters middle
                result = Regex.Replace(result, "^(.)Zh", "$1Ж");
                result = Regex.Replace(result, "^(.)Sh", "$1Ш");
                result = Regex.Replace(result, "^(.)Kh", "$1Х");
                result = Regex.Replace(result, "^(.)Ts", "$1Ц");
                result = Regex.Replace(result, "^(.)Ch", "$1Ч");
                result = Regex.Replace(result, "^(.)Yu", "$1Ю");
                result = Regex.Replace(result, "^(.)Ya", "$1Я");

                // 1 letter last
                result = Regex.Replace(result, "^(.)Ye", "$1Є");
                result = Regex.Replace(result, "^(.)Yi", "$1Ї");
            }

            // Letters left over go through the single-letter table; Latin letters it lacks, such
            // as C, J, Q, W and X, stay Latin in upper case.
            return ConvertLatinToCyrillic(result);
        }

        /// <summary>
        /// Преобразование латинского шрифта на кирилицу схожими по форме буквами
        /// </summary>
        /// <param name="strEng"></param>
        /// <returns></returns>
        public static string ConvertLatinToCyrillic(string strEng)
        {
            StringBuilder sbCyr = new StringBuilder();

            if (!string.IsNullOrEmpty(strEng))
            {
                // Upper-casing first lets the table hold capitals only. Characters not in it,
                // including digits and Cyrillic letters already present, are copied as they are
                // after upper-casing.
                strEng = strEng.ToUpper();
                Dictionary<string, string> charTable = new Dictionary<string, string>();
                charTable.Add("A", "А");
                charTable.Add("B", "Б");
                charTable.Add("V", "В");
                charTable.Add("H", "Г");
                charTable.Add("G", "Ґ");
                charTable.Add("D", "Д");
                charTable.Add("E", "Е");
                charTable.Add("Z", "З");
                charTable.Add("Y", "И");
                charTable.Add("I", "І");
                charTable.Add("K", "К");
                charTable.Add("L", "Л");
                charTable.Add("M", "М");
                charTable.Add("N", "Н");
                charTable.Add("O", "О");
                charTable.Add("P", "П");
                charTable.Add("R", "Р");
                charTable.Add("S", "С");
                charTable.Add("T", "Т");
                charTable.Add("U", "У");
                charTable.Add("F", "Ф");

                for (int idx = 0; idx < strEng.Length; idx++)
                {
                    string cyr = string.Empty;

                    if (charTable.TryGetValue(strEng[idx].ToString(), out cyr))
                    {
                        sbCyr.Append(cyr);
                    }
                    else
                    {
                        sbCyr.Append(strEng[idx]);
                    }
                }
            }

            return sbCyr.ToString();
        }


        /// <summary>
        /// Функция проверки наличия в байтовом массиве префикса BOM
        /// </summary>
        /// <param name="blk">Байтовый массив</param>
        /// <returns>формат - UTF8 or not</returns>
        public static bool CheckBom(byte[] blk)
        {
            // Null or fewer than three bytes cannot hold the three-byte UTF-8 byte order mark.
            if (blk == null || blk.Length < 3)
            {
                return false;
            }
            return (blk[0] == 0xEF && blk[1] == 0xBB && blk[2] == 0xBF);
        }

        public static bool GetExeFullPath(string input, out string output)
        {

            // The lazy match stops at the first ".exe", compared case-sensitively, and a leading
            // quote is trimmed. Example: for the text "tools\run.exe" -x, the result is
            // tools\run.exe. The output is empty when nothing matches, and a null input makes
            // Regex throw.
            var matchResult = Regex.Match(input, @"^(.*?\.exe)");

            output = string.Empty;
            if (matchResult.Success && matchResult.Groups.Count > 0)
            {
                output = matchResult.Groups[1].Value.Trim('\"');
                return true;
            }
            return false;
        }
        /// <summary>
        /// Maps each character found in the table to its counterpart and copies all others; null or
        /// empty input gives an empty string. Example: A{1} gives A"1:.
        /// </summary>
        public static string ConvertDocNumForRTF(string str)
        {
            StringBuilder sbResult = new StringBuilder();

            if (!string.IsNullOrEmpty(str))
            {
                Dictionary<string, string> charTable = new Dictionary<string, string>();
                charTable.Add("{", "\"");
                charTable.Add("}", ":");
                charTable.Add("[", "*");
                charTable.Add("]", "<");
                charTable.Add("&", ">");
                charTable.Add("^", "?");
                charTable.Add("$", "/");
                charTable.Add("@", "\\");
                charTable.Add("!", "|");

                for (int idx = 0; idx < str.Length; idx++)
                {
                    string repl;
                    if (charTable.TryGetValue(str[idx].ToString(), out repl))
                    {
                        sbResult.Append(repl);
                    }
                    else
                    {
                        sbResult.Append(str[idx]);
                    }
                }
            }

            return sbResult.ToString();
        }
	}
}
