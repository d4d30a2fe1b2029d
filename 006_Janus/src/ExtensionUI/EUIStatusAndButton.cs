/*
 * Runtime model of a row that shows a label, a status text and icon, and a button with its own
 * label and action. Attribute setters pass their values to setValue on fields created with the
 * object, and ButtonAction has only a getter.
 */
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUIStatusAndButton : EUIEnabledControl
	{
		// Runtime bits
		public EUIAttributeString Label
		{
			get {return _label;}
			set {_label.setValue(value);}
		}
		public EUIAttributeString Status
		{
			get {return _status;}
			set {_status.setValue(value);}
		}
		public EUIAttributeString ButtonLabel
		{
			get {return _buttonlabel;}
			set {_buttonlabel.setValue(value);}
		}
		public EUIAction<EUIStatusAndButton> ButtonAction
		{
			get {return _buttonaction;}
		}
		public EUIAttributeString ActionParameters
		{
			get {return _actionparameters;}
			set {_actionparameters.setValue(value);}
		}
		/// <summary>
		/// A plain string, unlike NavigationParameters, so it has no setValue path and can only be
		/// assigned from inside the assembly.
		/// </summary>
		public string Navigation
		{
			get;
			internal set;
		}
		public EUIAttributeString NavigationParameters
		{
			get {return _navigationparameters;}
			set {_navigationparameters.setValue(value);}
		}
		public EUIAttributeString StatusIcon
		{
			get {return _statusicon;}
			set {_statusicon.setValue(value);}
		}
		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttributeString _status = new EUIAttributeString();
		protected EUIAttributeString _buttonlabel = new EUIAttributeString();
		/// <summary>
		/// Typed to this class, so a handler gets this row as Source once the action has been
		/// bound.
		/// </summary>
		protected EUIAction<EUIStatusAndButton> _buttonaction = new EUIAction<EUIStatusAndButton>();
		protected EUIAttributeString _actionparameters = new EUIAttributeString();
		protected EUIAttributeString _navigationparameters = new EUIAttributeString();
		protected EUIAttributeString _statusicon = new EUIAttributeString();
	}
}
