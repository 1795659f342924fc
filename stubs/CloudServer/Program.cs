// Starts the stand-in for the backup provider's servers: CloudServer.exe [dataFolder] [baseUrl].
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dataFolder = args.Length > 0 ? args[0] : "CloudData";
            var baseUrl = args.Length > 1 ? args[1] : "http://127.0.0.1:8734/";
            using (var host = new CloudServerHost(dataFolder, baseUrl))
            {
                host.Start();
                Console.WriteLine("The cloud server stand-in listens at {0}; press Ctrl+C to stop it.", host.BaseUrl);
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            }
        }
    }
}
