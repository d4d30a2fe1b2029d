/*
 * Runtime model of a confirmation alert, adding message, proceed and cancel labels, a proceed
 * action typed to the confirmation, and navigation data to what the alert base holds.
 */
namespace Janus.ExtensionUI
{
	public class EUIConfirmation : EUIAlert
	{
		public EUIAttributeString MessageLabel
		{
			get
			{
				return this._messagelabel;
			}
			set
			{
				this._messagelabel.setValue(value);
			}
		}
		public EUIAttributeString ProceedButtonLabel
		{
			get
			{
				return this._proceedbuttonlabel;
			}
			set
			{
				this._proceedbuttonlabel.setValue(value);
			}
		}
		public EUIAttributeString CancelButtonLabel
		{
			get
			{
				return this._cancelbuttonlabel;
			}
			set
			{
				this._cancelbuttonlabel.setValue(value);
			}
		}	
		public EUIAction<EUIConfirmation> ProceedAction
		{
			get
			{
				return this._proceedaction;
			}
		}
		/// <summary>
		/// Navigation and InputParameters are plain strings with internal setters, so only code in
		/// this assembly can assign them; unlike the attribute properties they are not wrapped in
		/// attribute objects.
		/// </summary>
		public string Navigation { get; internal set; }
		public EUIAttributeString NavigationParameters
		{
			get
			{
				return this._navigationparameters;
			}
			set
			{
				this._navigationparameters.setValue(value);
			}
		}
		public string InputParameters { get; internal set; }

		protected EUIAttributeString _messagelabel = new EUIAttributeString();
		protected EUIAttributeString _proceedbuttonlabel = new EUIAttributeString();
		protected EUIAttributeString _cancelbuttonlabel = new EUIAttributeString();
		protected EUIAction<EUIConfirmation> _proceedaction = new EUIAction<EUIConfirmation>();
		protected EUIAttributeString _navigationparameters = new EUIAttributeString();
	}
}
