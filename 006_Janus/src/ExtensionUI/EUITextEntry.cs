/*
 * Runtime model of a text field. The label, current value and error text are string attributes.
 */
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUITextEntry : EUIEnabledControl
	{
		// Runtime bits
		public EUIAttributeString Label
		{
			get {return _label;}
			set {_label.setValue(value);}
		}
		public EUIAttributeString Value
		{
			get {return _value;}
			set {_value.setValue(value);}
		}
		/// <summary>
		/// ObscureInput and NumericInputOnly are plain flags that can only be set inside the
		/// assembly; they have no setValue path.
		/// </summary>
		public bool ObscureInput
		{
			get;
			internal set;
		}
		public bool NumericInputOnly
		{
			get;
			internal set;
		}
		public EUIAttributeString ErrorText
		{
			get {return _errortext;}
			set {_errortext.setValue(value);}
		}
		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttributeString _value = new EUIAttributeString();
		protected EUIAttributeString _errortext = new EUIAttributeString();
	}
}
