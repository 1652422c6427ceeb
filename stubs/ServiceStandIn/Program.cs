// Starts the stand-in for the HIS web service and the data platform's REST service (StandInServer).
using System;
using System.Threading;

namespace ServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5081/";
            using (new StandInServer(prefix))
            {
                Console.WriteLine("Stand-in listening on " + prefix + "his and " + prefix + "platform; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
