/*
 * Base progress observer whose Start, Report and End hooks do nothing; subclasses override the
 * ones they need.
 */
namespace Rennenor.RennenorClient.Rex
{
    public class FileOpCallback
    {
        public virtual void Start()
        {
            // do nothing by default
        }

        public virtual void Report(long numBytesProcessed, long totalNumBytes)
        {
            // do nothing by default
        }

        public virtual void End()
        {
            // do nothing by default
        }
    }
}
