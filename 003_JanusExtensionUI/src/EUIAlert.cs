using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// An EUIAlert represents a generic control UI definition
	/// </summary>
	public class EUIAlert : EUIElement
	{
		/// <summary>
		/// The Id is a string, as we don't have a distinct ButtonString
		/// </summary>
		public string Id { get; internal set; }
 
		#region Internals

		/// <summary>
		/// Alerts share the id map with layouts, so an alert and a layout with the same id replace
		/// each other.
		/// </summary>
		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			itemsById[Id] = this;
			
		}
		#endregion
	}
}
