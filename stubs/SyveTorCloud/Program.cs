// Stand-in for the SyveTor loyalty cloud and its configuration server: starts CloudServer on
// loopback and runs until it is stopped (Ctrl+C or a signal).
using System;
using System.IO;
using System.Threading;

namespace Resto.Front.Api.SyveTor.Cloud
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            var server = new CloudServer(prefix, Path.Combine(AppContext.BaseDirectory, "cloud.json"));
            server.Start();
            Console.WriteLine($"SyveTor cloud stand-in listening on {prefix} (config: {prefix}config, api: {prefix}api)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
