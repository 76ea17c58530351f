// Starts the stand-in Consul agent: ConsulAgent [port] (default 8500), until the process is stopped.
using System;
using System.Threading;
using GARMENIA.Consul.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 8500;
using (new ConsulAgent(port))
{
    Console.WriteLine($"Stand-in Consul agent (key/value only) on http://127.0.0.1:{port}");
    Thread.Sleep(Timeout.Infinite);
}
