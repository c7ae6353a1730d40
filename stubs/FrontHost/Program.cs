// Stand-in for the front (POS) program: loads front.json, starts the plug-in and runs the commands
// read from standard input, one a line, until its end or "quit".
using System;
using System.IO;
using Newtonsoft.Json;

namespace Resto.Front.Api.SyveTor.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var data = JsonConvert.DeserializeObject<FrontData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front.json")));
            var host = new FrontHost(data, Path.Combine(Directory.GetCurrentDirectory(), "data"), Console.In, Console.Out);
            try
            {
                host.StartPlugin();
            }
            catch (Exception e)
            {
                Console.WriteLine("The plug-in did not start: " + e.Message);
                return 1;
            }
            Console.WriteLine("Commands: order NUMBER[xAMOUNT] ..., show N, pay N [TYPE SUM], split N K, close N, delete N, quit");
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            host.StopPlugin();
            return 0;
        }
    }
}
