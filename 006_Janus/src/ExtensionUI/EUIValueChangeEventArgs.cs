/*
 * Holds event data: a changed value of type T and a list of error messages, both settable only
 * inside the assembly.
 */
using System;
using System.Collections.Generic;



namespace Janus.ExtensionUI
{
    public class EUIValueChangeEventArgs<T> : EventArgs
    {
        public T Value { get; internal set; }

        public List<String> ErrorMessages { get; internal set; }
    }
}
