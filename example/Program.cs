// Plays the hosts' part for the Janus drivers: the SIMPL+ program (blaze, vw) and Crestron Home
// (home). It creates the real driver classes, prints what they report and turns each typed line
// into a call.
using System;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using Janus.Crestron.Blaze.PowerZone;
using VWProcessorSharp;

static class Program
{
	static int Main(string[] args)
	{
		// With no arguments the verb is empty, and only default matches it. Each when clause also
		// checks the exact argument count, so a known verb with the wrong count prints usage and
		// returns 2.
		switch (args.Length > 0 ? args[0] : "")
		{
			case "blaze" when args.Length == 3:
				var blaze = new BlazeWrapper();
				// Handlers are attached before Initialize, so events raised while the wrapper
				// connects are printed as well.
				foreach (var e in typeof(BlazeWrapper).GetEvents()) PrintEvents(blaze, e);
				blaze.Initialize(args[1], ushort.Parse(args[2]));
				return Run(blaze);
			case "vw" when args.Length == 7:
				var vw = new VWProcessorCS();
				vw.AnalogOutCallbackFn = (join, value) => Console.WriteLine("AnalogOut {0} = {1}", join, value);
				vw.AnalogOutArrayCallbackFn = (join, index, value) => Console.WriteLine("AnalogOutArray {0}[{1}] = {2}", join, index, value);
				vw.DigitalOutCallbackFn = (join, value) => Console.WriteLine("DigitalOut {0} = {1}", join, value);
				vw.DigitalOutArrayCallbackFn = (join, index, value) => Console.WriteLine("DigitalOutArray {0}[{1}] = {2}", join, index, value);
				vw.StrOutCallbackFn = (join, value) => Console.WriteLine("StrOut {0} = {1}", join, value);
				vw.StrOutArrayCallbackFn = (join, index, value) => Console.WriteLine("StrOutArray {0}[{1}] = {2}", join, index, value);
				// The arguments are passed in this order: secure parsed as an int, then ip, user,
				// pass, maxPresets and model. A non-numeric secure, maxPresets or model makes
				// int.Parse throw before Run starts.
				vw.InitializeConnections(int.Parse(args[2]), args[1], args[3], args[4], int.Parse(args[5]), int.Parse(args[6]));
				return Run(vw);
			case "home" when args.Length == 4:
				return Home.Run(args[1], args[2], int.Parse(args[3]));
			default:
				Console.Error.WriteLine("usage: blaze <ip> <port> | vw <ip> <secure> <user> <pass> <maxPresets> <model> | home <integra|callavia> <ip> <port>");
				return 2;
		}
	}

	/// <summary>Prints each raising of the event with the public fields of its arguments.</summary>
	static void PrintEvents(object target, EventInfo e)
	{
		// Takes the type of the handler's second parameter and closes EventPrinter.On over it, so
		// the delegate's signature matches the event's. CreateDelegate then binds that delegate to
		// a printer that holds the event's name.
		var argsType = e.EventHandlerType.GetMethod("Invoke").GetParameters()[1].ParameterType;
		var printer = typeof(EventPrinter).GetMethod("On").MakeGenericMethod(argsType);
		e.AddEventHandler(target, Delegate.CreateDelegate(e.EventHandlerType, new EventPrinter { Name = e.Name }, printer));
	}

	class EventPrinter
	{
		public string Name;
		public void On<T>(object sender, T args)
		{
			// Only public fields are listed. An args type that exposes its data only through
			// properties prints as the event name followed by nothing.
			Console.WriteLine("{0}: {1}", Name, string.Join(", ", typeof(T).GetFields().Select(f => f.Name + "=" + f.GetValue(args))));
		}
	}

	/// <summary>Each line "Method arg1 arg2 ..." calls the public method of that name; the last parameter takes the rest of the line.</summary>
	static int Run(object target)
	{
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0) continue;
			if (words[0] == "quit") break;
			var n = words.Length - 1;
			// Takes the first method with that name that either has exactly as many parameters as
			// words given, or has fewer parameters and ends in a text parameter. For example,
			// "SetName Living Room" matches SetName(string) by the second rule and passes "Living
			// Room".
			var method = target.GetType().GetMethods().Where(m => m.Name == words[0]).FirstOrDefault(m =>
				m.GetParameters().Length == n || (m.GetParameters().Length > 0 && n > m.GetParameters().Length && IsText(m.GetParameters().Last().ParameterType)));
			if (method == null) { Console.WriteLine("No method {0} taking {1} argument(s)", words[0], words.Length - 1); continue; }
			var ps = method.GetParameters();
			try
			{
				// The last parameter always joins the words from i+1 onward. When the counts match
				// exactly, that is just its own single word. A conversion that fails is caught
				// below.
				var values = ps.Select((p, i) => Convert(p.ParameterType, i == ps.Length - 1 ? string.Join(" ", words.Skip(i + 1)) : words[i + 1])).ToArray();
				var result = method.Invoke(target, values);
				if (method.ReturnType != typeof(void)) Console.WriteLine("{0} -> {1}", words[0], result);
			}
			catch (Exception ex) { Console.WriteLine("{0} failed: {1}", words[0], (ex.InnerException ?? ex).Message); }
		}
		// Reached both on quit and when stdin closes, so the wrapper is disposed either way.
		target.GetType().GetMethod("Dispose", Type.EmptyTypes).Invoke(target, null);
		return 0;
	}

	/// <summary>
	/// Treating SimplSharpString as text lets methods that take it absorb the rest of the line as
	/// well.
	/// </summary>
	static bool IsText(Type type) { return type == typeof(string) || type == typeof(SimplSharpString); }

	static object Convert(Type type, string text)
	{
		// SimplSharpString is built through its cast from string, which ChangeType cannot produce.
		// Every other type goes through ChangeType, which parses numbers with the current culture.
		return type == typeof(SimplSharpString) ? (SimplSharpString)text : System.Convert.ChangeType(text, type);
	}
}
