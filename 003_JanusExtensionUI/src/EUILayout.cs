/*
 * Holds one layout's id, title, subtitle, input parameters, default flag and controls, and during
 * initialisation registers itself and then each of its controls by id.
 */
namespace Janus.ExtensionUI
{
	public class EUILayout : EUIElement
	{
		/// <summary>
		/// The Id is a string, as we don't have a distinct LayoutString
		/// </summary>

		public string Id { get;	internal set; }
		public EUIAttributeString Title {	get { return _title; }		set { _title.setValue(value); } }
		public EUIAttributeString Subtitle{ get { return _subtitle; }	set { _subtitle.setValue(value); } }
		public string InputParameters {	get; internal set; }
		public bool IsDefaultLayout { get; internal set; }
		public EUILayoutControls[] Controls { get; internal set; }

		#region Internals

		protected EUIAttributeString _title = new EUIAttributeString();
		protected EUIAttributeString _subtitle = new EUIAttributeString();

		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// A later element with the same id replaces this entry, and a null Id makes the
			// dictionary throw.
			itemsById[Id] = this;
			// Controls is null when no controls were set, and then nothing more is registered.
			if (Controls != null)
				foreach (var c in Controls)
				{
					c.initialise(owner, itemsById);
				}
		}
		#endregion
	}
}
