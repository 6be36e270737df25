/*
 * Tests SlashXMLReader, which answers slash-separated paths into a loaded XML string, with a
 * repeated element picked by a zero-based [index]. It also tests PathString.OverwriteFragment from
 * the SlashXML string utilities.
 */
using Rennenor.RennenorClient.SlashXML;
using Rennenor.RennenorClient.SlashXML.StringTreeUtility;
using Rennenor.RennenorClient.SlashXML.StringUtility;
using Xunit;

namespace Tests
{
    public class SlashXMLTests
    {
        [Fact]
        public void RepeatedElementsAreReadByIndexAndCounted()
        {
            SlashXMLReader reader = new SlashXMLReader();
            StringTree tree = reader.LoadXMLString(
                "<rennenor><client_operations>"
                + "<op><type>replace</type><target>a.dll</target></op>"
                + "<op><type>delete</type><target>b.dll</target></op>"
                + "<op><type>ui-replace</type><target>c.exe</target></op>"
                + "</client_operations><single><item>only</item></single>"
                + "<data><message>m</message><patch><id>1</id></patch><patch><id>2</id></patch></data></rennenor>");

            // GetNumChildren counts only the children with the given name under the given parent.
            Assert.Equal(3, reader.GetNumChildren("rennenor/client_operations", "op"));
            // The reader and the tree it returned answer the same paths.
            Assert.Equal(new[] { "a.dll", "b.dll", "c.exe" }, new[] { tree.GetDataAt("rennenor/client_operations/op[0]/target"),
                tree.GetDataAt("rennenor/client_operations/op[1]/target"), reader.GetDataAt("rennenor/client_operations/op[2]/target") });
            Assert.Equal("delete", tree.GetDataAt("rennenor/client_operations/op[1]/type"));
            Assert.Equal(1, reader.GetNumChildren("rennenor/single", "item"));
            // A lone element is still addressed with [0].
            Assert.Equal("only", tree.GetDataAt("rennenor/single/item[0]"));
            // Index 3 is past the three op elements, so the answer is null.
            Assert.Null(tree.GetDataAt("rennenor/client_operations/op[3]/target"));
            Assert.Equal(2, reader.GetNumChildren("rennenor/data", "patch"));
            Assert.Equal("2", tree.GetDataAt("rennenor/data/patch[1]/id"));
        }

        [Fact]
        public void OverwriteFragmentPutsTheNewFragmentInPlaceOfTheOld()
        {
            // As in the Rex version, index 0 is the second fragment; the new text may be shorter
            // or longer, and backslash separators work as well as slashes.
            Assert.Equal("a/x/c", PathString.OverwriteFragment("a/bbb/c", "x", 0));
            Assert.Equal("a\\xyz\\c", PathString.OverwriteFragment("a\\b\\c", "xyz", 0));
        }
    }
}
