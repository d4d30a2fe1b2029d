/*
 * Runtime model of a keypad: a press action typed to the keypad, plus enable flags and labels for
 * two function buttons. Each attribute setter passes its value to setValue on a field created with
 * the keypad, so the getters always return the same objects. ButtonPressAction has no setter at
 * all.
 */
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUIKeypad : EUIEnabledControl
	{
		// Runtime bits
		public EUIAction<EUIKeypad> ButtonPressAction
		{
			get {return _buttonpressaction;}
		}
		public EUIAttributeBool FunctionButton1Enabled
		{
			get {return _functionbutton1enabled;}
			set {_functionbutton1enabled.setValue(value);}
		}
		public EUIAttributeBool FunctionButton2Enabled
		{
			get {return _functionbutton2enabled;}
			set {_functionbutton2enabled.setValue(value);}
		}
		public EUIAttributeString FunctionButton1Label
		{
			get {return _functionbutton1label;}
			set {_functionbutton1label.setValue(value);}
		}
		public EUIAttributeString FunctionButton2Label
		{
			get {return _functionbutton2label;}
			set {_functionbutton2label.setValue(value);}
		}
		/// <summary>
		/// Created with the keypad, so OnCommand handlers can be attached at any time.
		/// </summary>
		protected EUIAction<EUIKeypad> _buttonpressaction = new EUIAction<EUIKeypad>();
		protected EUIAttributeBool _functionbutton1enabled = new EUIAttributeBool();
		protected EUIAttributeBool _functionbutton2enabled = new EUIAttributeBool();
		protected EUIAttributeString _functionbutton1label = new EUIAttributeString();
		protected EUIAttributeString _functionbutton2label = new EUIAttributeString();
	}
}
