using System;
using System.Windows.Controls;

namespace VELVARIA.Helpers
{
    public static class Helper
    {
        /// <summary>
        /// Keeps the first word whole and cuts the rest to a letter and a dot. For example,
        /// "Surname First Middle" gives "Surname F. M.". Repeated, leading and trailing spaces
        /// are skipped.
        /// </summary>
        public static string GetInitialsFromName(string name)
        {
            if(name is null)
            {
                return string.Empty;
            }
            var parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var result = string.Empty;
            for(int i = 0; i < parts.Length; i++)
            {
                if (i == 0)
                    result += parts[i];
                else
                {
                    result += parts[i].Substring(0, 1);
                    result += ".";
                }

                if (i != parts.Length - 1)
                    result += " ";
            }
            return result;
        }

        /// <summary>
        /// Null or empty counts as valid. Otherwise the first character must be a digit and the
        /// rest digits or dots, with no length limit.
        /// </summary>
        public static bool IsValidFiscalNumber(string value)
        {
            if (string.IsNullOrEmpty(value))
                return true;

            char[] characters= value.ToCharArray();
            if (!Char.IsDigit(characters[0]))
                return false;

            foreach (char character in characters)
            {
                if (!Char.IsDigit(character) && character != '.')
                    return false;
            }
            return true;
        }
    }
}
