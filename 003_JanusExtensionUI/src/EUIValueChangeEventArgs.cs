/*
 * Event data carrying a changed value and error messages, both assigned only inside the assembly.
 */
using System;
using System.Collections.Generic;

namespace Janus.ExtensionUI {
	
	public class EUIValueChangeEventArgs<T> : EventArgs
	{
		public T Value {
			get;
			internal set;
		}
		
		public List<string> ErrorMessages {
			get;
			internal set;
		}
	}
}
