using Rennenor.RennenorClient.SlashXML;
using Rennenor.RennenorClient.SlashXML.StringTreeUtility;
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
                + "</client_operations><single><item>only</item></single></rennenor>");

            Assert.Equal(3, reader.GetNumChildren("rennenor/client_operations", "op"));
            Assert.Equal(new[] { "a.dll", "b.dll", "c.exe" }, new[] { tree.GetDataAt("rennenor/client_operations/op[0]/target"),
                tree.GetDataAt("rennenor/client_operations/op[1]/target"), reader.GetDataAt("rennenor/client_operations/op[2]/target") });
            Assert.Equal("delete", tree.GetDataAt("rennenor/client_operations/op[1]/type"));
            Assert.Equal(1, reader.GetNumChildren("rennenor/single", "item"));
            Assert.Equal("only", tree.GetDataAt("rennenor/single/item[0]"));
            Assert.Null(tree.GetDataAt("rennenor/client_operations/op[3]/target"));
        }
    }
}
