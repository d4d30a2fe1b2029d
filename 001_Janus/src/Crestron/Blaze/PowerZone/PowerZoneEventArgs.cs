/*
 * Defines plain event-argument classes that carry data for events: user attribute values, a
 * connection state with status text, numbered inputs, outputs and mix inputs with a value and
 * text, and single integer or string values. The classes only store what their constructors are
 * given. Parameterless constructors chain to the fullest one with zeros and an empty string, and
 * shorter overloads fill the missing value with 0 or the missing text with an empty string.
 */
namespace Janus.Crestron.Blaze.PowerZone
{
    using System;

    using global::Crestron.SimplSharp;
    using global::Crestron.SimplSharp.CrestronSockets;
    using global::Crestron.SimplSharp.Net;
    using Janus.Debug;

    using Janus.Utils;

    public class UserAttributesEventArgs : EventArgs
    {
        public String attributeId { get; set; }
        public String stringAttributeValue { get; set; }
        public Boolean boolAttributeValue { get; set; }
        /// <summary>
        /// Numeric attribute value, limited to 0 to 65535 by its UInt16 type.
        /// </summary>
        public UInt16 intAttributeValue { get; set; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public UInt16 State;
        public SimplSharpString Status;

        /// <summary>
        /// Chains to the full constructor with state 0 and empty status text; string.Empty converts
        /// to SimplSharpString implicitly.
        /// </summary>
        public ConnectionStatusEventArgs() : this(0, string.Empty) { }
        public ConnectionStatusEventArgs(UInt16 state, SimplSharpString status) {
            State = state;
            Status = status;
        }
    }

    public class OutputEventArgs : EventArgs
    {
        public UInt16 Output;
        public UInt16 Value;
        public SimplSharpString Text;
        public OutputEventArgs() : this(0, 0, string.Empty) { }
        /// <summary>
        /// Overload without text leaves Text empty, e.g. (3, 50) gives Output 3, Value 50 and empty
        /// Text.
        /// </summary>
        public OutputEventArgs(UInt16 output, UInt16 value) : this(output, value, string.Empty) { }
        /// <summary>
        /// Overload with text only sets Value to 0.
        /// </summary>
        public OutputEventArgs(UInt16 output, SimplSharpString text) : this(output, 0, text) { }
        public OutputEventArgs(UInt16 output, UInt16 value, SimplSharpString text) {
            Output = output;
            Value = value;
            Text = text;
        }
    }

    public class InputEventArgs : EventArgs
    {
        public UInt16 Input;
        public UInt16 Value;

        public InputEventArgs() : this(0, 0) { }
        /// <summary>
        /// Passes string.Empty, so Text ends up empty rather than null.
        /// </summary>
        public InputEventArgs(UInt16 input, UInt16 value) : this(input, value, string.Empty) { }
        public InputEventArgs(UInt16 input, SimplSharpString text) : this(input, 0, text) { }
        public InputEventArgs(UInt16 input, UInt16 value, SimplSharpString text) {
            Input = input;
            Value = value;
            Text = text;
        }

        /// <summary>
        /// Declared after the constructors but set by the four-argument one that all the others
        /// chain to.
        /// </summary>
        public SimplSharpString Text;
    }

    public class MixInputEventArgs : EventArgs
    {
        public UInt16 Mix;
        public UInt16 Input;
        public UInt16 Value;
        public SimplSharpString Text;

        /// <summary>
        /// Defaults every number to 0 and Text to empty.
        /// </summary>
        public MixInputEventArgs() : this(0, 0, 0, string.Empty) { }
        public MixInputEventArgs(UInt16 mix, UInt16 input, UInt16 value, SimplSharpString text) {
            Mix = mix;
            Input = input;
            Value = value;
            Text = text;
        }
    }

    public class IntegerEventArgs : EventArgs
    {
        public UInt16 Value;

        public IntegerEventArgs() : this(0) { }
        public IntegerEventArgs(UInt16 value) {
            this.Value = value;
        }
    }

    public class StringEventArgs : EventArgs
    {
        public SimplSharpString Value;

        public StringEventArgs() : this(string.Empty) { }
        public StringEventArgs(SimplSharpString value) {
            this.Value = value;
        }
    }
}
