using System;
using System.Runtime.InteropServices;
using Crestron.SimplSharp;

namespace Janus.Crestron.Blaze.PowerZone
{
	/// <summary>
	/// There is no constructor, so the properties start at null, false and 0 until they are set.
	/// </summary>
	[ComVisible(true)] public class UserAttributesEventArgs : EventArgs
	{
		public string attributeId { get; set; }
		public string stringAttributeValue{ get; set; }
		public bool   boolAttributeValue{ get; set; }
		/// <summary>
		/// A ushort holds 0 to 65535. Casting a larger int truncates it, so (ushort)70000 becomes
		/// 4464.
		/// </summary>
		public ushort intAttributeValue{ get; set; }
	}
	
	/// <summary>
	/// The default constructor gives State 0 and an empty Status.
	/// </summary>
	[ComVisible(true)] public class ConnectionStatusEventArgs : EventArgs
	{
		public ushort State;
		/// <summary>
		/// Status is a SimplSharpString. The constructors pass String.Empty through an implicit
		/// conversion from string.
		/// </summary>
		public SimplSharpString Status;

		public ConnectionStatusEventArgs()
			: this(0, String.Empty)
		{
		}

		public ConnectionStatusEventArgs(ushort state, SimplSharpString status)
		{
			State = state;
			Status = status;
		}
	}
	
	/// <summary>
	/// Every overload funnels into the three-argument constructor, so omitted fields become 0 or
	/// empty text.
	/// </summary>
	[ComVisible(true)] public class OutputEventArgs : EventArgs
	{
		/// <summary>Provides the output number.</summary>
		public ushort Output;
		/// <summary>Provides a 16-bit value.</summary>
		public ushort Value;
		/// <summary>Provides a string.</summary>
		public SimplSharpString Text;

		/// <summary>Ensures that default values are set.</summary>
		public OutputEventArgs()
			: this(0, 0, String.Empty)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="output">The output number.</param>
		/// <param name="value">The 16-bit value.</param>
		public OutputEventArgs(ushort output, ushort value)
			: this(output, value, String.Empty)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="output">The output number.</param>
		/// <param name="text">The string.</param>
		public OutputEventArgs(ushort output, SimplSharpString text)
			: this(output, 0, text)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="output">The output number.</param>
		/// <param name="value">The 16-bit value.</param>
		/// <param name="text">The string.</param>
		public OutputEventArgs(ushort output, ushort value, SimplSharpString text)
		{
			Output = output;
			Value = value;
			Text = text;
		}
	}

	/// <summary>
	/// Defaults work as in OutputEventArgs: omitted fields become 0 or empty text through the
	/// three-argument constructor.
	/// </summary>
	[ComVisible(true)] public class InputEventArgs : EventArgs
	{
		/// <summary>Provides the input number.</summary>
		public ushort Input;
		/// <summary>Provides a 16-bit value.</summary>
		public ushort Value;
		/// <summary>Provides a string.</summary>
		public SimplSharpString Text;

		/// <summary>Ensures that default values are set.</summary>
		public InputEventArgs()
			: this(0, 0, String.Empty)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="input">The input number.</param>
		/// <param name="value">The 16-bit value.</param>
		public InputEventArgs(ushort input, ushort value)
			: this(input, value, String.Empty)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="input">The input number.</param>
		/// <param name="text">The string.</param>
		public InputEventArgs(ushort input, SimplSharpString text)
			: this(input, 0, text)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="input">The input number.</param>
		/// <param name="value">The 16-bit value.</param>
		/// <param name="text">The string.</param>
		public InputEventArgs(ushort input, ushort value, SimplSharpString text)
		{
			Input = input;
			Value = value;
			Text = text;
		}
	}

	/// <summary>
	/// There are no partial overloads, so a caller gives either all four fields or none, which
	/// means zeros and empty text.
	/// </summary>
	[ComVisible(true)] public class MixInputEventArgs : EventArgs
	{
		/// <summary>Provides the mix number.</summary>
		public ushort Mix;
		/// <summary>Provides the input number.</summary>
		public ushort Input;
		/// <summary>Provides a 16-bit value.</summary>
		public ushort Value;
		/// <summary>Provides a string.</summary>
		public SimplSharpString Text;

		/// <summary>Ensures that default values are set.</summary>
		public MixInputEventArgs()
			: this(0, 0, 0, String.Empty)
		{
		}
		
		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="mix">The mix number.</param>
		/// <param name="input">The input number.</param>
		/// <param name="value">The 16-bit value.</param>
		/// <param name="text">The string.</param>
		public MixInputEventArgs(ushort mix, ushort input, ushort value, SimplSharpString text)
		{
			Mix = mix;
			Input = input;
			Value = value;
			Text = text;
		}
	}

	[ComVisible(true)] public class IntegerEventArgs : EventArgs
	{
		/// <summary>Provides a 16-bit value.</summary>
		public ushort Value;

		/// <summary>Ensures that default values are set.</summary>
		public IntegerEventArgs()
			: this(0)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="value">The 16-bit value.</param>
		public IntegerEventArgs(ushort value)
		{
			Value = value;
		}
	}

	[ComVisible(true)] public class StringEventArgs : EventArgs
	{
		/// <summary>Provides the string.</summary>
		public SimplSharpString Value;

		/// <summary>Ensures that default values are set.</summary>
		public StringEventArgs()
			: this(String.Empty)
		{
		}

		/// <summary>Sets the values of the properties when the class is initialized.</summary>
		/// <param name="value">The string.</param>
		public StringEventArgs(SimplSharpString value)
		{
			Value = value;
		}
	}
}
