/*
 * Runtime model of a radial gauge that is generic over a value type T. The constraints admit
 * numeric structs from short to double, so one class serves each element variant. It holds a
 * label, the radial value, three line labels and a fill colour. Each setter passes its value to
 * setValue on a field created with the object, so references taken from the getters stay valid.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUIRadialGauge<T> : EUIEnabledControl
		where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		public EUIAttributeString Label
		{
			get {return _label;}
			set {_label.setValue(value);}
		}
		/// <summary>
		/// The only attribute typed by T; every other attribute here holds a string.
		/// </summary>
		public EUIAttribute<T> RadialValue
		{
			get {return _radialvalue;}
			set {_radialvalue.setValue(value);}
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
		public EUIAttributeString GaugeFillColor
		{
			get {return _gaugefillcolor;}
			set {_gaugefillcolor.setValue(value);}
		}
		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttribute<T> _radialvalue = new EUIAttribute<T>();
		protected EUIAttributeString _line1label = new EUIAttributeString();
		protected EUIAttributeString _line2label = new EUIAttributeString();
		protected EUIAttributeString _line3label = new EUIAttributeString();
		protected EUIAttributeString _gaugefillcolor = new EUIAttributeString();
	}
}
