/*
 * Pings the host named by the first argument with a timeout of 1000, the given count or 4, and
 * 32-byte packets. It prints the detailed text, the summary and the JSON, then a traceroute of at
 * most 30 hops.
 */
using System;

namespace GaldeVex.Example
{
    /// <summary>Usage: dotnet run --project 001_GaldeVex/example -- &lt;host&gt; [&lt;count&gt;]</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string host = args[0];
            int count = args.Length > 1 ? int.Parse(args[1]) : 4;

            PingEntry pingEntry = Pinger.Ping(host, 1000, count, 32);
            Console.WriteLine(Pinger.FormatDetail(pingEntry));
            Console.WriteLine(Pinger.FormatSimple(pingEntry));
            Console.WriteLine(Pinger.PingResultAsJSON(host, 1000, count, 32));
            Console.WriteLine(Pinger.TracerouteToFormattedString(host, 1000, 30));
        }
    }
}
