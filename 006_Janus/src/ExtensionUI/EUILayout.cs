/*
 * A layout page with bindable title and subtitle, fixed input parameters and a default-layout
 * flag; initialising it records it in the shared id map and then initialises each of its control
 * rows.
 */
using System.Collections.Generic;

namespace Janus.ExtensionUI
{
	public class EUILayout : EUIElement
	{
		public string Id { get; internal set; }
		public EUIAttributeString Title { get { return _title; } set { _title.setValue(value); } }
		public EUIAttributeString Subtitle { get { return _subtitle; } set { _subtitle.setValue(value); } }
		public string InputParameters {get; internal set;}
		public bool IsDefaultLayout {get; internal set;}
		public EUILayoutControls[] Controls {get; internal set;}

		protected EUIAttributeString _title = new EUIAttributeString();
		protected EUIAttributeString _subtitle = new EUIAttributeString();

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// The layout is registered under its Id after base initialisation; a null Id throws
			// from the dictionary indexer, and a repeated Id overwrites the earlier entry.
			itemsById[Id] = this;

			if (Controls != null)
				foreach (var c in Controls)
					c.initialise(owner, itemsById);
		}
	}
}
