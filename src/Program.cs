/*
 * Reads a JSON file of SIP commands named by the first argument, runs them against one server, and
 * prints one XML result per command, with value 1 for success and 0 for failure.
 */
using System;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace sip_console
{
    class Program
    {
        static void Main(string[] args)
        {
            if (!args.Any())
            {
                Console.WriteLine("Usage: sip - console c:\\your\\directory\\cki-cko-cki.json");
                return;
            }

            var file = File.ReadAllText(args[0]);
            var sipCommandSequence = JsonConvert.DeserializeObject<SipConsoleCommandSequence>(file);
            // Results arrive sorted by command sequence, so channels print in that order.
            var results = sipCommandSequence.Run().Select(o => new { Name = o.Command.Name, Value = (o.IsSuccess ? 1 : 0) });
            var body = string.Join("\r\n", results.Select(x => $"<result>\r\n\t<channel>{x.Name}</channel>\r\n\t<value>{x.Value}</value>\r\n\t<valuelookup>prtg.standardlookups.boolean.statetrueok</valuelookup>\r\n</result>"));
            Console.WriteLine($"<prtg>\r\n{body}\r\n</prtg>");
        }
    }
}
