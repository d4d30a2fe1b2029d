/*
 * A layout item that holds enabled controls. Initialising it runs the base step, then each button
 * with the same owner and map, so every button is registered by Id; a null Buttons array is
 * skipped.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUIButtonGroup : EUILayoutItem
	{
		public EUIEnabledControl[] Buttons
		{
			get;
			internal set;
		}

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			if (Buttons != null)
			{
				foreach (EUIEnabledControl buttonIter in Buttons)
				{
					buttonIter.initialise(owner, itemsById);
				}
			}
		}
	}
}
