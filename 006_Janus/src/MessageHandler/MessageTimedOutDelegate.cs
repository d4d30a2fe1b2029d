/*
 * Internal callback signature that receives a timed-out message item.
 */
namespace Janus.MessageHandler
{
    internal delegate void MessageTimedOutDelegate(MessageItem msg);
}
