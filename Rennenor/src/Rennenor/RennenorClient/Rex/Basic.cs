/*
 * Low-level helpers for the Rex code that treat char arrays as NUL-terminated strings and append
 * bytes into preallocated arrays.
 */
namespace Rennenor.RennenorClient.Rex
{
    class Basic
    {
        /// <summary>
        /// Stops at the first NUL or at the array end, e.g. {'a','b','\0','c'} gives "ab".
        /// </summary>
        public static string CharArrToString(char[] cstr)
        {
            int length = 0;
            for (int i = 0; i < cstr.Length; ++i)
            {
                if (cstr[i] == '\0')
                    break;
                ++length;
            }
            char[] newcstr = new char[length];
            for (int i = 0; i < length; ++i)
            {
                newcstr[i] = cstr[i];
            }
            return new string(newcstr);
        }

        /// <summary>
        /// counter is advanced past the copied bytes, so calls can be chained; arr must have room
        /// for extra.Length more bytes.
        /// </summary>
        public static void AddToByteArr(byte[] arr, byte[] extra, ref int counter)
        {
            for (int i = 0; i < extra.Length; ++i)
            {
                arr[counter++] = extra[i];
            }
        }
    }
}
