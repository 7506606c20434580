// stand-in for the product's own server: command-line start (--port N, --data DIR)
using System;
using System.Threading;

namespace StubServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 18081; string data = "./stub-data";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--data") data = args[++i];
            }
            Server.Verbose = true;
            port = Server.Start(port, data);
            Console.WriteLine("listening on " + Server.BaseUrl + " data " + Store.Dir);
            var quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            quit.WaitOne();
            Server.Stop();
            return 0;
        }
    }
}
