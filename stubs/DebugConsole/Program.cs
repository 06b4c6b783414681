// Stand-in for the debug console a script run with the debug option talks to: hosts the
// IPowerActivityDebug WCF service (BasicHttpBinding) on the URL given on its command line, prints
// what Write sends in the colours named (ANSI) and answers ReadLine with the next line of its
// standard input.
using System;
using System.ServiceModel;
using System.Threading;
using GalvaTro.Nintex.Debug;

namespace DebugConsole
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class DebugConsoleService : IPowerActivityDebug
    {
        // ANSI colour numbers of the console colours, in ConsoleColor order (Black .. White).
        static readonly int[] Ansi = { 30, 34, 32, 36, 31, 35, 33, 37, 90, 94, 92, 96, 91, 95, 93, 97 };

        public void Write(string value, ConsoleColor foregroundColor)
        {
            Console.Out.Write("\u001b[" + Ansi[(int)foregroundColor] + "m" + value + "\u001b[0m");
            Console.Out.Flush();
        }

        public void Write(string value, ConsoleColor foregroundColor, ConsoleColor backgroundColor)
        {
            Console.Out.Write("\u001b[" + Ansi[(int)foregroundColor] + ";" + (Ansi[(int)backgroundColor] + 10) + "m" + value + "\u001b[0m");
            Console.Out.Flush();
        }

        public string ReadLine()
        {
            return Console.In.ReadLine() ?? string.Empty;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: debug-console <url, e.g. http://127.0.0.1:8090/debug>");
                return 2;
            }
            var host = new ServiceHost(new DebugConsoleService(), new Uri(args[0]));
            host.AddServiceEndpoint(typeof(IPowerActivityDebug), new BasicHttpBinding(BasicHttpSecurityMode.None), string.Empty);
            host.Open();
            Console.Error.WriteLine("Debug console listening at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
