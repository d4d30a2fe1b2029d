/*
 * XML-side alert element: after base initialisation it copies its id attribute onto the runtime
 * EUIAlert.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	public class _EUIAlert : _EUIElement
	{
		[XmlAttribute]
		public string id;
		
		internal EUIAlert uiObj {
			get { return (_uiObj as EUIAlert); }
		}

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			
			uiObj.Id = id;
		}
	}
}
