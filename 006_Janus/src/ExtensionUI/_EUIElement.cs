using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;

using Janus.Debug;

using Crestron.RAD.Common.Interfaces;

namespace Janus.ExtensionUI
{
	/// <summary>
	///  Defines the base class of the Extension UI element tree. This class deliberately hides
	///  processing methods so that they will not appear in the programming GUI or in any 'intellisense'.
	///  
	///  All operation should be provided via the public Janus.ExtensionUI.EUISomething classes.
	/// </summary>
	public class _EUIElement
	{
		protected readonly Janus.Debug.Debug DBG;

		/// <summary>
		/// Each derived class hides uiObj with an "as" cast of this field to its own type, so a
		/// mismatched object reads as null rather than throwing.
		/// </summary>
		protected EUIElement _uiObj;

		public _EUIElement()
		{
			// we want a physical object to refer to as the
			// sender in the debug log ...
			DBG = new Janus.Debug.Debug( this, true );
		}

	   internal virtual void initialise( IEUIExtension owner, Dictionary<string, EUIElement> itemsById )
			{
			}

		/// <summary>
		/// Hands over the binder's shared class list once, so layout holders do not need to be told
		/// about every new data type.
		/// </summary>
		internal virtual void bind( _IEUIBinder binder )
		{
			// create a way for EUILayoutItems to populate their list of known data types, so that they don't
			// need to get notified every time a new one is created (which was causing a scalability problem).
			if ( _uiObj is IEUIClassHolder )
			{
				((IEUIClassHolder)_uiObj).knownClasses = binder.Classes;
			}
		}
		
		/// <summary>
		/// The EUIElement instance associated with this element.
		/// </summary>
		public EUIElement uiObj
		{
			get
			{
				return _uiObj;
			}
		}
	}
	

	public class _EUILayoutItem : _EUIElement
	{
		protected const string VISIBLE_ATTR  = "visible";
		
		/// <summary>
		/// XML value for visible.
		/// 
		/// In dealer after-market, the text value of this attribute is posted in by the file-read code. In 
		/// Programming GUI it is bound to a programmed item, in which case this value can be updated with the XpathValue
		/// text.
		/// </summary>
		[XmlAttribute( VISIBLE_ATTR ) ]
		public string	visible;
		
		/// <summary>
		/// The EUILayoutItem associated with this element.
		/// </summary>
		internal new EUILayoutItem uiObj
		{
			get
			{
				return _uiObj as EUILayoutItem;
			}
		}

		internal override void bind( _IEUIBinder binder )
		{
			base.bind( binder );
			// Binds the visible XML text to the item's Visible property under the "visible"
			// attribute name; this needs _uiObj to be an EUILayoutItem, or uiObj here is null.
			uiObj.Visible.bind( uiObj, binder, VISIBLE_ATTR, visible );
		}
	}
	
	public class _EUIControl : _EUILayoutItem
	{
		/// <summary>
		/// XML value for the ID string.
		/// </summary>
		[XmlAttribute]
		public string	id;
		
		/// <summary>
		/// The EUIControl associated with this element.
		/// </summary>
		internal new EUIControl uiObj
		{
			get
			{
				return _uiObj as EUIControl;
			}
		}
		
		internal override void initialise(  IEUIExtension owner, Dictionary<string, EUIElement> itemsById  )
		{
			base.initialise( owner, itemsById );
			// Copies the XML id onto the control during initialise, before bind runs, so lookups
			// by ID such as ui["homePage"] can find it.
			uiObj.Id = id;
		}
	}

	public class _EUIEnabledControl : _EUIControl
	{
		protected const string ENABLED_ATTR  = "enabled";
					
		/// <summary>
		/// XML value for enabled.
		/// 
		/// In dealer after-market, the text value of this attribute is posted in by the file-read code. In 
		/// Programming GUI it is bound to a programmed item, in which case this value can be updated with the XpathValue
		/// text.
		/// </summary>
		[XmlAttribute( ENABLED_ATTR ) ]
		public string	enabled;
		
		/// <summary>
		/// The EUIEnabledControl associated with this element.
		/// </summary>
		internal new EUIEnabledControl uiObj
		{
			get
			{
				return _uiObj as EUIEnabledControl;
			}
		}

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

			// Runs after the base bind, so the visible binding is set up before the enabled one;
			// the same cast rule applies, with _uiObj needing to be an EUIEnabledControl.
			uiObj.Enabled.bind( uiObj, binder, ENABLED_ATTR, enabled );
		}
	}
}
