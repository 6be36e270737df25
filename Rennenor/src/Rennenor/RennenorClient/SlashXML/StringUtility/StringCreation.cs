/*
 * Builds a string from a char buffer up to its first null character, or from the whole buffer if
 * it has none.
 */
namespace Rennenor.RennenorClient.SlashXML.StringUtility
{
    public class StringCreation
    {
        public static string FromCSTRING(
            char[] cstr)
        {
            int copyLength = 0;
            for (int i = 0; i < cstr.Length; ++i)
            {
                if (cstr[i] == '\0')
                    break;
                copyLength++;
            }
            return new string(cstr, 0, copyLength);
        }
    }
}
