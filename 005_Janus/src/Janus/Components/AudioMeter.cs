/*
 * Declares the callback that receives a single float audio level.
 */
namespace Janus.Components
{
	public delegate void LevelCallback(float level);
}
