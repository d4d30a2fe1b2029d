/*
 * Routes UI commands to application handlers. An untyped EUICommandEventArgs carries the command
 * name, parameters and error messages. DispatchCommand on an EUIAction wraps it in
 * EUICommandEventArgs<EUIT>, naming the owning element as Source, and raises OnCommand. bind sets
 * that owner and registers the action with it, so a dispatch before bind gives a null Source.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUICommandEventArgs : EventArgs
	{
		public string Command {get; internal set;}
		public string[] Parameters {get; internal set;}
		public List<string> ErrorMessages {get; internal set;}
	}

	public class EUICommandEventArgs<EUIT> : EUICommandEventArgs
	{
		public EUIT Source {get; internal set;}

		public EUICommandEventArgs()
		{
		}

		/// <summary>
		/// Parameters and ErrorMessages are shared with untyped, not copied, so a handler that adds
		/// errors also changes the untyped args.
		/// </summary>
		public EUICommandEventArgs(EUIT source, EUICommandEventArgs untyped)
		{
			Source = source;
			Command = untyped.Command;
			Parameters = untyped.Parameters;
			ErrorMessages = untyped.ErrorMessages;
		}
	}

	public abstract class IEUIAction
	{
		internal abstract void DispatchCommand(object sender, EUICommandEventArgs e);
	}

	public class EUIAction<EUIT> : IEUIAction where EUIT : EUIElement
	{
		public EventHandler<EUICommandEventArgs<EUIT>> OnCommand;
		
		protected EUIT _owner;
		internal void bind(EUIT owner, _IEUIBinder binder, string command)
		{
			_owner = owner;
			owner.bindAction(this, binder, command);
		}

		internal override void DispatchCommand(object sender, EUICommandEventArgs e)
		{
			// With no handler attached, the command is dropped and no typed args are built.
			if (OnCommand != null)
			{
				var typedE = new EUICommandEventArgs<EUIT>(_owner, e);
				OnCommand(sender, typedE);
			}
		}
	}
}
