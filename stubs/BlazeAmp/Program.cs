// Stand-in for the Blaze PowerZone amplifier (a device not on this machine), used by the example and the tests.
using System;
using System.Threading;

namespace BlazeAmp
{
    /// <summary>
    /// BlazeAmp &lt;port&gt; [--no-dante] [--analog4]. Port 0 picks a free port. Prints every line
    /// received and sent, and runs until stdin closes or Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = -1;
            bool dante = true;
            int analogInputs = 8;
            foreach (string arg in args)
            {
                int p;
                if (arg == "--no-dante") dante = false;
                else if (arg == "--analog4") analogInputs = 4;
                else if (port < 0 && int.TryParse(arg, out p) && p >= 0 && p <= 65535) port = p;
                else port = -2;
            }
            if (port < 0)
            {
                Console.Error.WriteLine("usage: BlazeAmp <port> [--no-dante] [--analog4]");
                return 2;
            }

            var amp = new BlazeAmplifier(dante, analogInputs);
            amp.Log = Console.WriteLine;
            amp.Start(port);
            Console.WriteLine("BlazeAmp listening on 127.0.0.1:{0} ({1} analog inputs, {2})",
                amp.Port, analogInputs, dante ? "Dante" : "no Dante");

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; done.Set(); };
            var stdin = new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); });
            stdin.IsBackground = true;
            stdin.Start();

            done.Wait();
            amp.Stop();
            return 0;
        }
    }
}
