/*
 * Holds a server reply's success flag, and for a ping, the message that came with it.
 */
namespace Rennenor.RennenorClient
{
    class Reply
    {
        public bool result;
    }

    class PingReply : Reply
    {
        public string message;

        public PingReply(bool _result, string _message)
        {
            result = _result;
            message = _message;
        }
    }
}
