/*
 * A layout item that holds nested layout items; initialising it passes the same owner and id map
 * down to each child in turn.
 */
using System.Collections.Generic;

namespace Janus.ExtensionUI
{
	public class EUIControlGroup : EUILayoutItem
	{
		public EUILayoutItem[] Controls {get; internal set;}

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);

			if (Controls != null)
				foreach (var c in Controls)
					c.initialise(owner, itemsById);
		}

	}
}
