/*
 * Static, case-insensitive string helpers that collapse spaces and strip surrounding quotes; the
 * empty instance constructor is never needed to call them.
 */
using System;

namespace uStringUtils.Units
{
    public class uStringUtils
    {
        public uStringUtils()
        {
        }

        public static int suPosSubstr(string subString, string S)
        {
            // Lowercases both strings, so ("B", "abc") returns 1; -1 means not found.
            return S.ToLower().IndexOf(subString.ToLower());
        }

        /// <summary>
        /// Builds the longest common prefix while ignoring case, returned in lowercase: ("Hello",
        /// "HELP") gives "hel".
        /// </summary>
        public static string suSameLeftText(string text1, string text2)
        {
            string Result;
            int counter = 0;

            Result = "";
            text1 = text1.ToLower();
            text2 = text2.ToLower();
            int minLen = Math.Min(text1.Length, text2.Length);
            while (counter < minLen && text1[counter] == text2[counter])
            {
                Result = Result + text1[counter];
                counter++;
            }
            return Result;
        }

        public static string upperCaseFirstLetter(string aText)
        {
            if (aText == "")
            {
                return "";
            }
            else
            {
                return aText.Substring(0,1).ToUpper() + aText.Substring(1);
            }
        }

        public static string removeDoublePreceedingAndTrailingSpaces(string aText)
        {
            string Result;
            if (aText == "")
            {
                return "";
            }
            else
            {
                Result = aText;
                while (Result.Contains("  ")) Result = Result.Replace("  ", " ");
                if (Result.Substring(0,1) == " ")
                {
                    Result = Result.Substring(1);
                }
                // The empty check covers a single-space input, which is already empty after the
                // leading space is removed.
                if (Result != "" && Result.Substring(Result.Length-1) == " ")
                {
                    Result = Result.Substring(0, Result.Length-1);
                }
                return Result;
            }
        }

        public static string removeQuotesPreceedingAndTrainling(string aText)
        {
            string Result;
            if (aText == "")
            {
                return "";
            }
            else
            {
                Result = aText;
                // Only one quote is removed at each end, and a lone quote character becomes "".
                if (Result.Substring(0,1) == "\"")
                {
                    Result = Result.Substring(1);
                }
                if (Result != "" && Result.Substring(Result.Length - 1) == "\"")
                {
                    Result = Result.Substring(0, Result.Length - 1);
                }
                return Result;
            }
        }


    }
}
