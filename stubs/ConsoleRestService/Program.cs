// Stand-in for the management console's REST web service, which can't be had here: serves the
// console's resources from an XML data file until it is stopped with Ctrl+C.
using System;
using System.Threading;

namespace ConsoleRestService
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ConsoleRestService <prefix, for example http://localhost:8080/api/> <data file>");
                return 2;
            }
            var server = new ConsoleRestServer(args[0], args[1]);
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            server.Start();
            Console.WriteLine("Serving {0} from {1}; Ctrl+C stops.", args[0], args[1]);
            stopped.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
