using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Serializer-compatible 'helper' object representing a EUIVersion object
	/// </summary>
	public class _EUIVersion : _EUIElement
	{
		[XmlAttribute]
		public string ver;

		internal EUIVersion uiObj { get { return _uiObj as EUIVersion; } }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUIVersion object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUIVersion()
		{
			_uiObj = new EUIVersion();
		}

		/// <summary>
		/// Only the raw version string is copied; it takes no part in binding.
		/// </summary>
		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			uiObj.Ver = ver;
		}
	}
}
