/*
 * Static path helpers that treat both '/' and '\' as separators and number the pieces between
 * them. Most of them work on a char array, blanking characters with NUL and relying on
 * Basic.CharArrToString to cut the result at the first NUL. GetLastFragment is built on
 * GetFragment and probes increasing indices until it gets null.
 */
using System;

namespace Rennenor.RennenorClient.Rex
{
    class PathString
    {
        private static char[] dirSepChars = {'/', '\\'};

        /// <summary>
        /// Plain case-sensitive prefix test; a path of equal length, including the same path,
        /// returns false.
        /// </summary>
        public static bool IsSubDirectoryOf(string dirPath, string subdirPath)
        {
            // NOTE that this algorithm doesn't necessarily validate the string as a legit subdirectory, 
            //  so there is the possibility of this being a false positive.  For example:
            //      dirPath     = /var/subdir/
            //      subdirPath  = /var/subdirBogus/mooo
            if (dirPath.Length < subdirPath.Length)
            {
                if (subdirPath.Substring(0, dirPath.Length) == dirPath)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Also requires the text after dirPath plus one more character to hold no separator, so
        /// only a direct child passes. With dirPath "a/b", "a/b/c" gives true and "a/b/c/d" gives
        /// false.
        /// </summary>
        public static bool IsLocalSubDirectoryOf(string dirPath, string subdirPath)
        {
            // NOTE that this algorithm doesn't necessarily validate the string as a legit subdirectory, 
            //  so there is the possibility of this being a false positive.  For example:
            //      dirPath     = /var/subdir/
            //      subdirPath  = /var/subdirBogus/mooo
            if (dirPath.Length < subdirPath.Length)
            {
                string endStr = subdirPath.Substring(dirPath.Length + 1);
                if (subdirPath.Substring(0, dirPath.Length) == dirPath && endStr.IndexOfAny(dirSepChars) == -1)
                {
                     return true;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Blanks characters from the end back to and including the last separator, so "a/b/c"
        /// becomes "a/b"; a path with no separator becomes empty.
        /// </summary>
        public static string RemoveLastFragment(string path)
        {
            // reverse scan to find seperator
            char[] _path = path.ToCharArray();
            for (int i = _path.Length - 1; i >= 0; i--)
            {
                if (_path[i] == '\\' || _path[i] == '/')
                {
                    _path[i] = (char)0;
                    break;
                }
                else
                {
                    _path[i] = (char)0;
                }
            }

            return Basic.CharArrToString(_path);
        }

        /// <summary>
        /// Fragment n here is the text after the (n+1)-th separator. For "a/b/c" and fragment 0,
        /// "X" gives "a/X/c", "XY" gives "a/XY/c" and "" gives "a/c". Characters are overwritten in
        /// place while both the old and new fragments last. Then the string is rebuilt from the
        /// part before, the unused rest of the new text, and everything from the next separator on.
        /// </summary>
        public static string OverwriteFragment(string path, string newPathFrag, int fragment)
        {
            char[] _path = path.ToCharArray();
            char[] _path_cur = new char[path.Length + 1];
            char[] _newPathFrag = newPathFrag.ToCharArray();

            // find the path fragment to overwrite
            int path_cur_i = 0;
            int fragI = -1;
            int newPathFrag_i = 0;
            for (int i = 0; i < _path.Length; i++)
            {
                if (fragI == fragment)
                {
                    if (newPathFrag_i < _newPathFrag.Length && _path[i] != '\\' && _path[i] != '/')
                    {
                        _path[i] = _newPathFrag[newPathFrag_i++];
                    }
                    else
                    {
                        int startByte2Keep = i;
                        for (; i < _path.Length; i++)
                        {
                            if (_path[i] == '\\' || _path[i] == '/')
                                break;
                        }

                        char[] firstPart = new char[startByte2Keep];
                        for (int z = 0; z < startByte2Keep; z++)
                            firstPart[z] = _path[z];

                        if (newPathFrag == "")
                        {
                            // Removing the last kept character drops the separator that opened the
                            // emptied fragment.
                            Array.Resize(ref firstPart, startByte2Keep - 1);
                        }
                        string firstPart_str = new string(firstPart) + newPathFrag.Substring(newPathFrag_i);

                        char[] lastPart = new char[_path.Length - i];
                        for (int z = 0; z < _path.Length - i; z++)
                            lastPart[z] = _path[i + z];
                        
                        string lastPart_str = new string(lastPart);

                        return firstPart_str + lastPart_str;
                    }
                }

                if (_path[i] == '/' || _path[i] == '\\')
                {
                    _path_cur[path_cur_i] = (char)0;
                    fragI++;
                    path_cur_i = -1;
                }

                path_cur_i++;
            }

            // Reached when the chosen fragment is the last one or does not exist. "a/b" with
            // fragment 0 and "XYZ" gives "a/XYZ", while a fragment index beyond the path returns
            // the path unchanged.
            return Basic.CharArrToString(_path) + (fragI == fragment ? newPathFrag.Substring(newPathFrag_i) : "");
        }

        /// <summary>
        /// Fragment n here is the text before the (n+1)-th separator, or the trailing text once the
        /// separators run out. For "a/b/c", indices 0, 1 and 2 give "a", "b" and "c", and 3 gives
        /// null. The current piece is copied into _path_cur and NUL-terminated after each
        /// character, restarting at each separator.
        /// </summary>
        public static string GetFragment(string path, int fragment)
        {
            char[] _path = path.ToCharArray();
            char[] _path_cur = new char[path.Length + 1];

            int path_cur_i = 0;
            int fragI = -1;
            for (int i = 0; i < _path.Length; i++)
            {
                _path_cur[path_cur_i] = _path[i];
                _path_cur[path_cur_i + 1] = (char)0;

                if (_path[i] == '/' || _path[i] == '\\')
                {
                    _path_cur[path_cur_i] = (char)0;
                    fragI++;
                    path_cur_i = -1;

                    if (fragI == fragment)
                        break;                    
                }

                path_cur_i++;
            }

            // Turns the separator count into a fragment count, so an index past the trailing piece
            // gives null.
            fragI += 1;
            if (fragI >= fragment)
                return Basic.CharArrToString(_path_cur);

            return null;
        }

        /// <summary>
        /// Calls GetFragment with 0, 1, 2 and so on until it gets null, and keeps the last result,
        /// e.g. "a/b/c" gives "c". Each probe rescans the path.
        /// </summary>
        public static string GetLastFragment(string path)
        {
            string frag = null;
            int fragI = 0;
            while (true)
            {
                string curFrag = GetFragment(path, fragI);
                if (curFrag == null)
                    break;

                frag = curFrag;

                fragI++;
            }

            return frag;
        }
    }
}
