/*
 * A directional-pad control exposing five button actions, one each for up, down, left, right and
 * centre, through read-only properties.
 */
namespace Janus.ExtensionUI
{
	public class EUIDPad : EUIEnabledControl
	{

		public EUIAction<EUIDPad> ButtonPadUp { get { return _buttonpadup; } }
		public EUIAction<EUIDPad> ButtonPadDown { get { return _buttonpaddown; } }
		public EUIAction<EUIDPad> ButtonPadLeft { get { return _buttonpadleft; } }
		public EUIAction<EUIDPad> ButtonPadRight { get { return _buttonpadright; } }
		public EUIAction<EUIDPad> ButtonPadCenter { get { return _buttonpadcenter; } }

		/// <summary>
		/// Each action is created with the control, so the getters return a ready action unless a
		/// derived class reassigns these protected fields.
		/// </summary>
		protected EUIAction<EUIDPad> _buttonpadup = new EUIAction<EUIDPad>();
		protected EUIAction<EUIDPad> _buttonpaddown = new EUIAction<EUIDPad>();
		protected EUIAction<EUIDPad> _buttonpadleft = new EUIAction<EUIDPad>();
		protected EUIAction<EUIDPad> _buttonpadright = new EUIAction<EUIDPad>();
		protected EUIAction<EUIDPad> _buttonpadcenter = new EUIAction<EUIDPad>();

	}
}
