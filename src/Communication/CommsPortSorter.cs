using System;
using System.IO.Ports;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ixmebex.Helpers;



namespace ns
{
    /// <summary>
    /// Orders strings logically: digit runs compare by numeric value and letters compare without
    /// regard to case, so "item2" sorts before "item10".
    /// </summary>
    public class StringLogicalComparer
    {
        /// <summary>
        /// Perform a logical comparison between to strings
        /// </summary>
        /// <param name="s1">First String</param>
        /// <param name="s2">Second String</param>
        /// <returns></returns>
        public static int Compare(string s1, string s2)
        {
            // Null sorts before every non-null string, and two nulls are equal.
            if (s1 == null && s2 == null) 
                return 0;
            else if (s1 == null) 
                return -1;
            else if (s2 == null) 
                return 1;

            // Empty sorts before non-empty. Past this point both strings have a first character,
            // which the indexing below relies on.
            if (s1.Equals(string.Empty) && s2.Equals(string.Empty))
                return 0;
            else if (s1.Equals(string.Empty))
                return -1;
            else if (s2.Equals(string.Empty))
                return 1;

            // A leading symbol or space puts a string ahead of one that begins with a letter or
            // digit, whatever follows.
            bool letterOrDigitS1 = Char.IsLetterOrDigit(s1, 0);
            bool letterOrDigitS2 = Char.IsLetterOrDigit(s2, 0);

            if (letterOrDigitS1 && !letterOrDigitS2)
                return 1;
            else if (!letterOrDigitS1 && letterOrDigitS2)
                return -1;

            int i1 = 0, i2 = 0, r;
            do
            {
                // At each position, digit runs compare as numbers, letters compare
                // case-insensitively and other characters compare by char value. Where the kinds
                // differ, a digit sorts before a non-digit and a non-letter before a letter.
                bool d1 = char.IsDigit(s1, i1);
                bool d2 = char.IsDigit(s2, i2);

                if (!d1 && !d2)
                {
                    bool c1 = char.IsLetter(s1, i1);
                    bool c2 = char.IsLetter(s2, i2);

                    //We want to do a case insensitive logical comparison so we 
                    //change letters into lowercase and compare
                    if ((c1 && c2) || !c1 && !c2)
                    {
                        if (c1 && c2)
                        {
                            char c = Char.ToLower(s1[i1]);
                            r = c.CompareTo(Char.ToLower(s2[i2]));
                        }
                        else
                        {
                            r = s1[i1].CompareTo(s2[i2]);
                        }
                        if (r != 0) 
                            return r;
                    }
                    else if (!c1 && c2)
                        return -1;
                    else if (c1 && !c2)
                        return 1;
                }
                else if (d1 && d2)
                {
                    // CompareNum moves i1 and i2 to the last digit of each run, so the increments
                    // below step onto the character after the number.
                    r = CompareNum(s1, ref i1, s2, ref i2);
                    if (r != 0) 
                        return r;
                }
                else if (d1) 
                    return -1;
                else if (d2) 
                    return 1;

                i1++;
                i2++;

                // If both strings run out together they are equal; otherwise the string that ends
                // first sorts first.
                if ((i1 >= s1.Length) && (i2 >= s2.Length))
                    return 0;
                else if (i1 >= s1.Length) 
                    return -1;
                else if (i2 >= s2.Length) 
                    return 1;

            } while (true);
        }

        /// <summary>
        /// Compares the digit runs at i1 and i2 by value without parsing, so runs of any length
        /// compare without overflow. Leading zeros do not count toward the value. Between equal
        /// values, the run with more leading zeros sorts first, e.g. "007" before "7".
        /// </summary>
        private static int CompareNum(string s1, ref int i1, string s2, ref int i2)
        {
            int nzStart1 = i1, nzStart2 = i2; // nz1, nz2 ...Non Zero Start1, 2
            int end1 = i1, end2 = i2;

            ScanNumEnd(s1, i1, ref end1, ref nzStart1);
            ScanNumEnd(s2, i2, ref end2, ref nzStart2);

            int start1 = i1; i1 = end1 - 1;
            int start2 = i2; i2 = end2 - 1;

            int nzLength1 = end1 - nzStart1;
            int nzLength2 = end2 - nzStart2;

            // More significant digits means a larger number, so "120" (3 digits) beats "99" (2
            // digits).
            if (nzLength1 < nzLength2) return -1;
            if (nzLength1 > nzLength2) return 1; 

               // Both runs have the same significant length, so the first differing digit decides,
               // e.g. "125" against "129". nzStart2 advances with j1 as the cursor into s2.
               for (var j1 = nzStart1; j1 <= i1; j1++, nzStart2++)
               {
                   var r = s1[j1].CompareTo(s2[nzStart2]);
                   if (r != 0) 
                       return r;

               }

            // The values are equal here. These lengths include leading zeros.
            var length1 = end1 - start1;
            var length2 = end2 - start2;

            if (length1 == length2) return 0;
            if (length1 > length2) return -1;


            return 1;
        }

        /// <summary>
        /// Finds end, one past the last digit of the run at start, and nzStart, the first non-zero
        /// digit. For "0042x" from 0 this gives nzStart 2 and end 4. An all-zero run leaves nzStart
        /// equal to end. The caller guarantees s[start] is a digit.
        /// </summary>
        private static void ScanNumEnd(string s, int start, ref int end, ref int nzStart)
        {
            nzStart = start;
            end = start;
            bool countZeros = true;
            while (char.IsDigit(s, end))
            {
                if (countZeros && s[end].Equals('0'))
                {
                    nzStart++;
                }
                else
                {
                    countZeros = false;
                }
                end++;
                // char.IsDigit(s, end) throws once end reaches the length, so the scan must stop
                // here when a number ends the string.
                if (end >= s.Length)
                {
                    break;
                }
            }
        }






    }

    /// <summary>
    /// Class that acts as a comparer on Comm Strings
    /// </summary>
    public class CommsPortSorter : IComparer<string>
    {
        // COM3
        // ([^0-9.]*)([0-9]+)([^0-9.]*)

        /// <summary>
        /// Regex to use to extract details of a comm port
        /// </summary>
        private static Regex s_CommPortRegex = new Regex("([^0-9.]*)([0-9]+)([^0-9.]*)", RegexOptions.Compiled);


        /// <summary>
        /// constructor
        /// </summary>
        public CommsPortSorter()
        {
        }

        /// <summary>
        /// Implements the IComparer interface to enable the strings to be sorted by their port numbers.
        /// The function only applies the correct order to strings which contain numbers at the end of the strng. 
        /// </summary>
        /// <param name="sx">First string to compare</param>
        /// <param name="sy">Second string to compare</param>
        /// <returns>-1 => First string number smaller than second
        ///           1 => First string number larger than second
        ///           0 => Both strings equal</returns>
        public int Compare(string sx, string sy)
        {
            int nRetVal = 0;

            // If either input is null, the pair compares as equal.
            if (sx == null || sy == null)
            {
                return 0;
            }

            try
            {
                int nPortX = 0;
                int nPortY = 0;

                string sX = string.Empty;
                string sY = string.Empty;
                string sPostFixX = string.Empty;
                string sPostFixY = string.Empty;

                // "COM3" splits into prefix "COM", port 3 and an empty suffix. A string with no
                // digits keeps port -1 and empty parts.
                ExtractPortNumberFromString(sx, out sX, out nPortX, out sPostFixX);
                ExtractPortNumberFromString(sy, out sY, out nPortY, out sPostFixY);

                // one or both of the comm port numbers are wrong
                if (nPortX == -1 || nPortY == -1)
                {
                    nRetVal = 0;
                }

                // Prefixes compare case-insensitively, and port numbers only decide between
                // strings whose prefixes match.
                nRetVal = String.Compare(sY, sX, true);

                // if the prefix is the same
                if (nRetVal == 0)
                {
                    // prefix is the same, so we can't determine anything from the comparison
                    if (nPortX == nPortY)
                    {
                        // With the same prefix and port, the text after the number decides,
                        // ignoring case.
                        nRetVal = String.Compare(sPostFixX, sPostFixY, true);
                    }
                    else if (nPortX < nPortY)
                    {
                        // Ports compare numerically, so "COM3" sorts before "COM10", which plain
                        // string order would reverse.
                        nRetVal = -1;
                    }
                    else
                    {
                        nRetVal = 1;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure is logged and whatever result had been reached is returned, so the
                // sort carries on.
                WindowsEvent.Log(ex);
            }
            return nRetVal;

        }

        /// <summary>
        /// Extracts port number from string
        /// </summary>
        /// <param name="inputString">string to extract port number from</param>
        /// <param name="sPrefix"> string before</param>
        /// <param name="nPortNumber">port number</param>
        /// <param name="sSuffix">string after</param>
        private void ExtractPortNumberFromString(string inputString, out string sPrefix, out int nPortNumber, out string sSuffix)
        {
            // These defaults stand when nothing matches, when an exception is thrown, or when the
            // number is too large for int.
            nPortNumber = -1;
            sPrefix = string.Empty;
            sSuffix = string.Empty;

            try
            {
                // Only the first match is used. Prefix and suffix cannot contain digits or '.',
                // and the number is the first digit run, so any later numbers in the string are
                // ignored.
                MatchCollection mcMatches = s_CommPortRegex.Matches(inputString);

                // if we have at least one matche then we can extract something from the string
                if (mcMatches.Count > 0)
                {
                    Match mMatch = mcMatches[0];

                    // check the cpature has succeeded
                    if (mMatch.Success)
                    {
                        // and get the groups
                        GroupCollection agGroups = mMatch.Groups;

                        // if we have now have three group matches
                        if (agGroups.Count > 1)
                        {
                            //this is always present
                            Group gPrefix = agGroups[1];
                            sPrefix = gPrefix.ToString();

                            // this is always present
                            Group gNumber = agGroups[2];
                            string sPortNumber = gNumber.ToString();

                            // we may not have this
                            int nPnumber = -1;
                            // TryParse fails for a digit run beyond the int range, which leaves
                            // the port at -1.
                            if (int.TryParse(sPortNumber, out nPnumber))
                            {
                                nPortNumber = nPnumber;
                            }

                            // if we have a match in the suffix group
                            if (agGroups.Count == 4)
                            {
                                // we may not have this
                                Group gPostFix = agGroups[3];
                                sSuffix = gPostFix.ToString();
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                WindowsEvent.Log(ex);
            }
        }


        
    }

}
