/*
 * Pairs a file name array with a count kept separately.
 */
namespace Rennenor.RennenorClient.Rex
{
    class FileCatalog
    {
        public string[] fileList;
        public int numFiles;
    }
}
