// Stands in for the company's backend (not available here): runs the backend stand-in on loopback.
// Usage: dotnet run --project stubs/Server -- [port] [seed.json]   (HTTP on port, TCP notices on port + 1)
namespace Talvomex.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            using (var server = new BackendServer(port, args.Length > 1 ? args[1] : null))
            {
                server.Start();
                Console.WriteLine("Talvomex backend stand-in: HTTP on port {0}, TCP notices on port {1}. Ctrl+C stops it.", port, port + 1);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.Wait();
            }
        }
    }
}
