// Stand-in for the company-data web service: the console start.
// Usage: CompanyDataService <port> [data file, default service-data.json beside the program]
using System;
using System.IO;
using System.Threading;

namespace CompanyDataService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-data.json");
            string prefix = "http://127.0.0.1:" + args[0] + "/";
            var service = new ServiceStandIn(dataFile);
            service.Start(prefix);
            Console.WriteLine("Company-data service stand-in on " + prefix + ", connector keys:");
            foreach (var user in service.Users)
                Console.WriteLine(user["firstName"] + " " + user["lastName"] + " (" + user["company"] + "): " + service.ConnectorKey((string)user["email"]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
