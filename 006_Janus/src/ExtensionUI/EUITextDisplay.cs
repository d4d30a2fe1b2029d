/*
 * Runtime model of a text block with no action: a title and three line labels.
 */
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUITextDisplay : EUIEnabledControl
	{
		// Runtime bits
		public EUIAttributeString Title
		{
			get {return _title;}
			set {_title.setValue(value);}
		}
		public EUIAttributeString Line1Label
		{
			get {return _line1label;}
			set {_line1label.setValue(value);}
		}
		public EUIAttributeString Line2Label
		{
			get {return _line2label;}
			set {_line2label.setValue(value);}
		}
		public EUIAttributeString Line3Label
		{
			get {return _line3label;}
			set {_line3label.setValue(value);}
		}
		/// <summary>
		/// Each field is created with the object and is only ever updated through setValue, so the
		/// getters keep returning the same attribute.
		/// </summary>
		protected EUIAttributeString _title = new EUIAttributeString();
		protected EUIAttributeString _line1label = new EUIAttributeString();
		protected EUIAttributeString _line2label = new EUIAttributeString();
		protected EUIAttributeString _line3label = new EUIAttributeString();
	}
}
