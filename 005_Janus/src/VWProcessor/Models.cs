/*
 * Device models, numbered 1 for video processor and 2 for Calico.
 */
namespace VWProcessor
{
    public enum Models
    {
        VIDEO_PROCESSOR = 1,
        CALICO = 2
    }
}
