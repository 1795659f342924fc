// Starts the stand-in for the backup provider's servers:
// CloudServer.exe [dataFolder] [baseUrl] [uploadUrl].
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
            var uploadUrl = args.Length > 2 ? args[2] : "http://127.0.0.1:8735/upload/";
            using (var host = new CloudServerHost(dataFolder, baseUrl, uploadUrl))
            {
                host.Start();
                Console.WriteLine("The cloud server stand-in listens at {0} and {1}; press Ctrl+C to stop it.", host.BaseUrl, host.UploadUrl);
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            }
        }
    }
}
