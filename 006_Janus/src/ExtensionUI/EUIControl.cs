/*
 * A layout item with an Id; initialise stores it in itemsById under that Id, and any earlier entry
 * with the same Id is replaced.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUIControl : EUILayoutItem
	{
		public string Id
		{
			get;
			internal set;
		}

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			itemsById[Id] = this;
		}
	}
}
