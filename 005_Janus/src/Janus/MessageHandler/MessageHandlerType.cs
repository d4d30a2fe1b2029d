/*
 * Declares a byte-encoding contract, a message timeout callback, and block tag kinds.
 */
namespace Janus.MessageHandler
{
	public interface IByteEncodedMessage
	{
		byte[] ByteEncoding { get; }
	}

	internal delegate void MessageTimedOutDelegate (MessageItem msg);

	public enum BlockTagsType
	{
		SINGLE,
		BLOCKSTART,
		BLOCKEND,
		INBLOCK,
		NONE
	}
}
