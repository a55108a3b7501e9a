using System;
using System.Collections.Generic;

namespace ScanService
{
    /// <summary>
    /// ScanService PORT KEY[:REQUESTS_A_MINUTE] ...: serves the scanning-service stand-in on
    /// 127.0.0.1:PORT for the given API keys (1000 requests a minute when no number is given)
    /// until it is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ScanService PORT KEY[:REQUESTS_A_MINUTE] ...");
                Environment.Exit(2);
            }
            var keys = new Dictionary<string, int>();
            for (int i = 1; i < args.Length; i++)
            {
                string[] key = args[i].Split(':');
                keys[key[0]] = key.Length > 1 ? int.Parse(key[1]) : 1000;
            }
            using (var server = new ScanServer(int.Parse(args[0]), keys))
            {
                server.Start();
                Console.WriteLine("Scanning-service stand-in at " + server.FilesUrl);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
