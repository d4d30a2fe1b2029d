/*
 * XML version element whose ver attribute is copied as plain text onto the runtime EUIVersion
 * during initialise, after the base step; it adds no binding of its own.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIVersion : _EUIElement
	{
		[XmlAttribute()]
        public string ver;


		public _EUIVersion()
		{
			_uiObj = new EUIVersion();		
		}

		internal EUIVersion uiObj { get { return _uiObj as EUIVersion; } }

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			uiObj.Ver = ver;

		}
	}
}
