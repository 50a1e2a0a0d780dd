using System;
using System.Data.Entity.Design.PluralizationServices;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Effinator.Helper
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Gets the name of a column without its Id suffix
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ToRelativeName(this string s)
        {
            // The string must be at least two characters long, or Substring throws; the match is
            // case-sensitive, so "ID" is left unchanged.
            if (s.Substring(s.Length - 2, 2) == "Id")
            {
                return s.Substring(0, s.Length - 2);
            }
            return s;
        }

        /// <summary>
        /// Gets the properly cased name of a column
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ToVariableCase(this string s)
        {
            // Throws on an empty string because s[0] is read without a check.
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Gets the properly spaced name of a column
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ToProperName(this string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var sb = new StringBuilder(s.Length*2);
            sb.Append(s[0]);
            for (int i = 1; i < s.Length; i++)
            {
                // A space is put before every capital, so "HTMLCode" becomes "H T M L Code".
                if (char.IsUpper(s[i]) && s[i - 1] != ' ') sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets the properly spaced names of a column for javascript.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ToJavascriptVariableName(this string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var sb = new StringBuilder(s.Length*2);
            sb.Append(s[0]);
            for (int i = 1; i < s.Length; i++)
            {
                if (char.IsUpper(s[i]) && s[i - 1] != '-') sb.Append('-');
                sb.Append(s[i]);
            }

            // For example, "FirstName" becomes "First-Name" and then "first-name".
            return sb.ToString().ToLower();
        }

        /// <summary>
        /// Gets the singular of a plural word.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ToSingular(this string s)
        {
            // Table names are English words, and the pluralisation service supports only English,
            // so English is asked for whatever the machine's culture.
            var plurer = PluralizationService.CreateService(CultureInfo.GetCultureInfo("en"));
            if (plurer.IsPlural(s))
            {
                return plurer.Singularize(s);
            }
            return s;
        }


        /// <summary>
        /// Gets the plural of a singular word.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ToPlural(this string s)
        {
            var plurer = PluralizationService.CreateService(CultureInfo.GetCultureInfo("en"));
            if (plurer.IsSingular(s))
            {
                return plurer.Pluralize(s);
            }
            return s;
        }

        /// <summary>
        /// Checks if column is an Id of another column
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsId(this string s)
        {
            if (s.Substring(s.Length - 2, 2) == "Id")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if column ends with the word Name
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsName(this string s)
        {
            if (s.EndsWith("Name", StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if column ends with the word Description
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsDescription(this string s)
        {
            if (s.EndsWith("Description", StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts spaces in a camel-cased string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string SplitCamelCase(this string input)
        {
            // A leading capital gets a space that Trim removes, so "FirstName" becomes "First
            // Name".
            return Regex.Replace(input, "([A-Z])", " $1", RegexOptions.Compiled).Trim();
        }
    }
}
