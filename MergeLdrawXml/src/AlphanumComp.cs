using System;
using System.Collections.Generic;

namespace MergeLdrawXml
{
    /// <summary>
    /// Orders strings by splitting them into runs of digits and runs of non-digits, so "part2"
    /// sorts before "part10". Neither argument may be null.
    /// </summary>
    public class AlphanumComp : IComparer<string>
    {
        public int Compare(string s1, string s2)
        {
            int len1 = s1.Length;
            int len2 = s2.Length;
            int marker1 = 0;
            int marker2 = 0;

            // Walk through two the strings with two markers.
            while (marker1 < len1 && marker2 < len2)
            {
                char ch1 = s1[marker1];
                char ch2 = s2[marker2];

                // Some buffers we can build up characters in for each chunk.
                char[] space1 = new char[len1];
                int loc1 = 0;
                char[] space2 = new char[len2];
                int loc2 = 0;

                // Walk through all following characters that are digits or
                // characters in BOTH strings starting at the appropriate marker.
                // Collect char arrays.
                do
                {
                    space1[loc1++] = ch1;
                    marker1++;

                    if (marker1 < len1)
                    {
                        ch1 = s1[marker1];
                    }
                    else
                    {
                        break;
                    }
                } while (char.IsDigit(ch1) == char.IsDigit(space1[0]));

                // A chunk ends where the digit/non-digit kind changes or where the string ends;
                // the two strings are chunked independently.
                do
                {
                    space2[loc2++] = ch2;
                    marker2++;

                    if (marker2 < len2)
                    {
                        ch2 = s2[marker2];
                    }
                    else
                    {
                        break;
                    }
                } while (char.IsDigit(ch2) == char.IsDigit(space2[0]));

                // If we have collected numbers, compare them numerically.
                // Otherwise, if we have strings, compare them alphabetically.
                string str1 = new string(space1);
                string str2 = new string(space2);

                int result;

                if (char.IsDigit(space1[0]) && char.IsDigit(space2[0]))
                {
                    // A digit chunk longer than int.MaxValue, about ten digits, makes int.Parse
                    // throw an OverflowException.
                    int thisNumericChunk = int.Parse(str1);
                    int thatNumericChunk = int.Parse(str2);
                    result = thisNumericChunk.CompareTo(thatNumericChunk);
                }
                else
                {
                    // Culture-sensitive string comparison; the trailing '\0' padding takes part in
                    // it.
                    result = str1.CompareTo(str2);
                }

                if (result != 0)
                {
                    return result;
                }
            }
            // With every chunk equal, the shorter string sorts first. For example, "a1" against
            // "a1b" gives 2 - 3 = -1.
            return len1 - len2;
        }
    }
}
