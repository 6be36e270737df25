/*
 * String-based versions of the path helpers for the SlashXML code, with '/' and '\' both acting as
 * separators. Fragments are found by counting separators. GetLastFragment probes GetFragment with
 * increasing indices until it returns null.
 */
namespace Rennenor.RennenorClient.SlashXML.StringUtility
{
    public class PathString
    {
        /// <summary>
        /// Case-sensitive strict prefix test. An equal or shorter subdirPath returns false, and
        /// "/var/sub" against "/var/subX/y" returns true, since only the prefix is compared.
        /// </summary>
        public static bool IsSubDirectoryOf(string dirPath, string subdirPath)
        {
            if (dirPath.Length >= subdirPath.Length)
            {
                return false;
            }
            string substr = subdirPath.Substring(0, dirPath.Length);
            if (substr == dirPath)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts at the last separator, which is dropped: "a/b/c" and "a/b/" both give "a/b", and a
        /// path with no separator gives "".
        /// </summary>
        public static string RemoveLastFragment(string path)
        {
            string retVal = "";
            for (int i = path.Length - 1; i >= 0; --i)
            {
                if (path[i] == '\\' || path[i] == '/')
                {
                    retVal = path.Substring(0, i);
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Fragment n is the text after the (n+1)-th separator. For "a/b/c" and fragment 0, "X"
        /// gives "a/X/c" and "XY" gives "a/XY/c", while "" gives "a//c" because the separator
        /// before the fragment is kept. Characters are overwritten in place while both fragments
        /// last.
        /// </summary>
        public static string OverwriteFragment(string path, string newPathFrag, int fragment)
        {
            char[] charArr = path.ToCharArray();
            char[] tempArr = new char[path.Length + 1];
            char[] newPathFragArr = newPathFrag.ToCharArray();

            int tempCounter = 0;
            int pathFragCounter = -1;
            int newPathFragCounter = 0;
            for (int i = 0; i < charArr.Length;)
            {
                if (pathFragCounter == fragment)
                {
                    if (newPathFragCounter < newPathFragArr.Length && charArr[i] != '\\' && charArr[i] != '/')
                    {
                        charArr[i] = newPathFragArr[newPathFragCounter++];
                    }
                    else
                    {
                        /* The new fragment is used up before the old
                         * one ends, or the old one ends before the new
                         * one is used up. Just construct a new string
                         * to be returned.
                         */
                        int splitPoint = i;
                        for (;i < charArr.Length;++i)
                        {
                            if (charArr[i] == '\\' || charArr[i] == '/')
                            {
                                break;
                            }
                        }
                        char[] first = new char[splitPoint];
                        for (int j = 0; j < splitPoint; ++j)
                        {
                            first[j] = charArr[j];
                        }
                        string firstStr = new string(first) + newPathFrag.Substring(newPathFragCounter);
                        char[] second = new char[charArr.Length - i];
                        for (int j = 0; j < charArr.Length - i; ++j)
                        {
                            second[j] = charArr[i + j];
                        }
                        string secondStr = new string(second);

                        return firstStr + secondStr;
                    }
                }

                // Counting starts at -1, so fragment 0 becomes current right after the first
                // separator.
                if (charArr[i] == '/' || charArr[i] == '\\')
                {
                    tempArr[tempCounter] = '\0';
                    pathFragCounter++;
                    tempCounter = -1;
                }

                ++i;
                ++tempCounter;
            }
            // Reached when the chosen fragment runs to the end of the path or is never reached;
            // the unused tail of newPathFrag is appended only in the first case.
            return StringCreation.FromCSTRING(charArr) + (pathFragCounter == fragment ? newPathFrag.Substring(newPathFragCounter) : "");
        }

        /// <summary>
        /// Fragment n ends at the (n+1)-th separator and starts after the previous one, so with a
        /// leading separator, fragment 0 of "/a" is the empty string.
        /// </summary>
        public static string GetFragment(string path, int fragment)
        {
            /* return the fragment-th piece of the path
             * i.e. GetFragment("a/b/c/d/e", 0) == "a"
             *      GetFragment("a/b/c/d/e", 1) == "b"
             */
            string retVal = "";
            int prevSlash = 0;
            int slashCounter = -1;
            bool found = false;
            for (int i = 0; i < path.Length; ++i)
            {
                if (path[i] == '/' || path[i] == '\\')
                {
                    slashCounter++;
                    if (slashCounter == fragment)
                    {
                        retVal = path.Substring(prevSlash, i - prevSlash);
                        found = true;
                        break;
                    }
                    prevSlash = i + 1;
                }
            }

            if (found == false)
            {
                // if no slash ended the requested fragment,
                // the piece after the last slash may be the answer
                slashCounter++;
                // The trailing piece has an index equal to the separator count. "a/b/c" gives "c"
                // for 2 and null for 3, and "a/b/" gives "" for 2.
                if (slashCounter == fragment)
                {
                    retVal = path.Substring(
                        prevSlash, path.Length - prevSlash);
                    found = true;
                }
            }

            if (found == false)
                return null;
            else
                return retVal;
        }

        /// <summary>
        /// Keeps the last non-null fragment, so "a/b/c" gives "c", while a trailing separator or an
        /// empty path gives "". Each probe rescans the path from the start.
        /// </summary>
        public static string GetLastFragment(string path)
        {
            string retVal = null;
            int counter = 0;
            while (true)
            {
                string fragment = GetFragment(path, counter);
                if (fragment == null)
                {
                    break;
                }
                retVal = fragment;
                ++counter;
            }
            return retVal;
        }
    }
}
