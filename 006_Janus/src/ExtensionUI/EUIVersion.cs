/*
 * Element holding a version string that only this assembly can set.
 */
using Janus.ExtensionUI;

namespace Janus.ExtensionUI {
	public class EUIVersion : EUIElement {
		public string Ver { get; internal set; }
	}
}
