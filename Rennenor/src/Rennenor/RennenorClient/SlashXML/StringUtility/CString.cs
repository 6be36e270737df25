/*
 * Marks a char buffer empty by putting the terminator first.
 */
namespace Rennenor.RennenorClient.SlashXML.StringUtility
{
    public class CString
    {
        public static void Clear(char[] cstr)
        {
            cstr[0] = '\0';
        }
    }
}
