/*
 * Disposable mix-input extension tied to a BlazeWrapper and a MixId, with an Added flag and a
 * connection-status setter.
 */
namespace Janus.Crestron.Blaze.PowerZone
{
    public interface IMixInputsExtension : System.IDisposable
    {
        ushort MixId { get; set; }
        BlazeWrapper CoreDriver { get; set; }
        bool Added { get; set; }

        void SetConnectionStatus(bool connected);
    }
}
