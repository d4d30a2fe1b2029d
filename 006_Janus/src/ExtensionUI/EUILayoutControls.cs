/*
 * Runtime list of layout items: initialise passes the owner and the shared id map down to every
 * control after the base element, skipping a null array.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class EUILayoutControls : EUIElement
	{
		public EUILayoutItem[] Controls { get; internal set; }

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);

			if (Controls != null)
			{
				foreach (EUILayoutItem control in Controls)
				{
					control.initialise(owner, itemsById);
				}
			}
		}
	}
}
