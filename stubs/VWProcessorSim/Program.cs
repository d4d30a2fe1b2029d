// Stand-in for the video-wall processor (a device not on this machine), used by the example and the tests.
// Command line: VWProcessorSim [port] [--host IP] [--user U --pass P] [--windows N] [--canvases N] [--storyboards N]
// Runs until stdin closes, Ctrl+C or SIGTERM (started in the background, feed it e.g. `sleep infinity |`). Lines typed on stdin change state "on the processor":
//   input <window> <source> | volume <canvas> <0-100> | mute <canvas> on|off | take <storyboard>
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VWProcessorSim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 80, windows = 4, canvases = 1, storyboards = 4;
            string host = "127.0.0.1", user = null, pass = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--host": host = args[++i]; break;
                        case "--user": user = args[++i]; break;
                        case "--pass": pass = args[++i]; break;
                        case "--windows": windows = int.Parse(args[++i]); break;
                        case "--canvases": canvases = int.Parse(args[++i]); break;
                        case "--storyboards": storyboards = int.Parse(args[++i]); break;
                        default: port = int.Parse(args[i]); break;
                    }
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine("usage: VWProcessorSim [port] [--host IP] [--user U --pass P] [--windows N] [--canvases N] [--storyboards N]");
                return 2;
            }

            var sim = new VideoWallProcessor(windows, canvases, storyboards) { User = user, Password = pass };
            sim.Trace += line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
            sim.Start(host, port);
            Console.WriteLine("video-wall processor stand-in on http://" + host + ":" + sim.Port + "/api/v1/ and ws://" + host + ":" + sim.Port + "/ws/v1/"
                + " (" + windows + " windows, " + canvases + " canvases, " + storyboards + " storyboards" + (user != null ? ", Basic auth " + user : "") + ")");

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Command(sim, line);
                done.Set();
            }) { IsBackground = true }.Start();
            done.Wait();
            sim.Stop();
            return 0;
        }

        static void Command(VideoWallProcessor sim, string line)
        {
            var p = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            bool ok = false;
            try
            {
                if (p.Length == 3 && p[0] == "input") ok = sim.SetWindowInput(int.Parse(p[1]), p[2]);
                else if (p.Length == 3 && p[0] == "volume") ok = sim.SetCanvasVolume(int.Parse(p[1]), int.Parse(p[2]));
                else if (p.Length == 3 && p[0] == "mute") ok = sim.SetCanvasMute(int.Parse(p[1]), p[2] == "on" || p[2] == "true" || p[2] == "1");
                else if (p.Length == 2 && p[0] == "take") ok = sim.TakeStoryboard(int.Parse(p[1]));
                else if (p.Length == 0) return;
            }
            catch (Exception) { }
            if (!ok) Console.WriteLine("? commands: input <window> <source> | volume <canvas> <0-100> | mute <canvas> on|off | take <storyboard>");
        }
    }
}
