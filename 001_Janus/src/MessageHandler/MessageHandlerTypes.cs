/*
 * Shared message-handler types: positions of a message relative to a tagged block, an interface
 * exposing a message's byte encoding, and a timeout callback for MessageItem.
 */
namespace Janus.MessageHandler
{
    public enum BlockTagsType
    {
        SINGLE = 0,
        BLOCKSTART = 1,
        BLOCKEND = 2,
        INBLOCK = 3,
        NONE = 4,
    }

    public interface IByteEncodedMessage
    {
        byte[] ByteEncoding { get; }
    }

    internal delegate void MessageTimedOutDelegate(MessageItem msg);
}
