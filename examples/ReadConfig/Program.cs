// ReadConfig <ip> <port> <key> [defaultKey]: prints one node of the settings document stored in Consul.
using System;
using GARMENIA.Consul;
using GARMENIA.Consul.Entity;
using Microsoft.Extensions.Options;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: ReadConfig <ip> <port> <key> [defaultKey]");
    return 1;
}
var config = new YFConsulConfig(Options.Create(new ConsulService { IP = args[0], Port = int.Parse(args[1]) }));
string value = config.GetConfig(args[2], args.Length > 3 ? args[3] : null);
Console.WriteLine(value ?? $"No value found for {args[2]}");
return 0;
