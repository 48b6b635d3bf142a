/*
 * Extension helpers shared across the project: string formatting (title case, repetition, demoting
 * markdown headings), emptiness checks on collections, case-insensitive lookup by name, and small
 * numeric helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SGSCore
{
    public static class Utilities
    {
        public static string TitleCase(this string str)
        {
            // Uses en-US with user overrides off. ToTitleCase leaves all-uppercase words alone, so
            // "melee skill" becomes "Melee Skill" while "STR" stays "STR".
            System.Globalization.TextInfo textInfo = new System.Globalization.CultureInfo("en-us", false).TextInfo;
            return textInfo.ToTitleCase(str);
        }

        /// <summary>
        /// A count of zero or less returns the empty string.
        /// </summary>
        public static string Repeat(this string str, int r)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for(int i = 0; i < r; i++) {
                sb.Append(str);
            }
            return sb.ToString();
        }
        
        public static int Sum(this int[] ints) {
            int total = 0;
            if (ints == null || ints.Length == 0) return total;
            foreach (int i in ints) total += i;
            return total;
        }

        public static bool Exists<T>(this Dictionary<string, T> dict) {
            if (dict != null && dict.Count > 0) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only when at least one stat has IsUsed set. A null or empty dictionary
        /// gives false.
        /// </summary>
        public static bool NonEmpty<T> (this Dictionary<string, T> dict) where T : AbstractStatistic {
            if (dict == null || dict.Count == 0) {
                return false;
            }
            foreach (T stat in dict.Values) {
                if (stat.IsUsed) {
                    return true;
                }
            }
            return false;
        }
        
        public static bool Exists<T>(this List<T> list) {
            if (list != null && list.Count > 0) {
                return true;
            }
            return false;
        }

        public static bool Exists<T>(this ObservableCollection<T> list)
        {
            if (list != null && list.Count > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends " copy" until the name is unused, so "Sword" against ["Sword", "Sword copy"]
        /// gives "Sword copy copy". The comparison is case-sensitive.
        /// </summary>
        public static string NextName(string intended, string[] others)
        {
            while (others.Contains(intended)) {
                intended += " copy";
            }
            return intended;
        }

        public static DicePool Roll(this DieSize dieSize)
        {
            return new DicePool(0, 1, dieSize, null, null);
        }

        public static string DropZero(this int number)
        {
            // Both 0 and -1 display as "-", while 3 displays as "3".
            if (number == 0 || number == -1) return "-";
            return number.ToString();
        }
        public static bool HasName<T>(this ObservableCollection<T> collection, string targetName) where T : INameable
        {
            foreach (var element in collection) {
                if (element.Name.ToLower() == targetName.ToLower()) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first case-insensitive match and, unlike HasName, throws when nothing
        /// matches.
        /// </summary>
        public static T GetFromName<T>(this ObservableCollection<T> collection, string targetName) where T : INameable
        {
            foreach (var element in collection) {
                if (element.Name.ToLower() == targetName.ToLower()) {
                    return element;
                }
            }
            throw new ArgumentException("Collection does not have item named: " + targetName);
        }

        public static string IncreaseHeading(this string content)
        {
            // Adds one '#' to every line that starts with '#', so "# A" becomes "## A" and "## B"
            // becomes "### B".
            return System.Text.RegularExpressions.Regex.Replace(content, "^#", "##", System.Text.RegularExpressions.RegexOptions.Multiline);
        }
    }
}
