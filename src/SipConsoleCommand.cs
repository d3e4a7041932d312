/*
 * Models a scripted SIP exchange. A sequence deserialized from JSON holds the host, port and
 * commands. Run opens one client connection, sends each command's built string in Sequence order
 * and pairs every reply with its command. A command string is the method, then fixed fields, then
 * variable fields renamed to two-letter codes, ending with the terminator. Success is judged
 * afterwards by matching the reply against the command's regex.
 */
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace sip_console
{
    using Belralin.Sip;

    public class SipConsoleCommand
    {
        public int? Sequence { get; set; }
        public string Name { get; set; }
        public string Method { get; set; }
        public string FixedFields { get; set; }
        public Dictionary<string, string> VariableFields { get; set; } = new Dictionary<string, string>();
        public string FieldTerminator { get; set; } = "|";
        public string SuccessRegex { get; set; }

        /// <summary>
        /// Lookup is case-insensitive. Keys not listed here are sent unchanged as their own field
        /// code.
        /// </summary>
        private Dictionary<string, string> ParameterNameMap = new Dictionary<string, string>
        {
            ["patronBarcode"] = "AA",
            ["itemBarcode"] = "AB",
            ["patronPin"] = "AD",
            ["itemProperties"] = "CH",
            ["feeAcknowledged"] = "BO",
            ["vendorProfile"] = "VP",
            ["locationCode"] = "CP",
            ["sipUsername"] = "CN",
            ["sipPassword"] = "CO",
            ["itemTitle"] = "AJ"
        };

        private string CommandString => ToCommandString();

        public string ToCommandString()
        {
            // The terminator is appended after the last variable field too. For example, Method
            // "M", FixedFields "F" and {patronBarcode:"123"} give "MFAA123|".
            return ReplacePlaceholders(Method + FixedFields + JoinVariableFields() + FieldTerminator);
        }

        private string ReplacePlaceholders(string input)
        {
            // Every "{now}" anywhere in the built string, including inside field values, becomes
            // the current local time at build time.
            return input.Replace("{now}", System.DateTime.Now.ToSipString());
        }

        private string JoinVariableFields()
        {
            // A key with no map entry falls through to itself because the default pair's Value is
            // null.
            return string.Join(FieldTerminator, VariableFields.Select(p => (ParameterNameMap.SingleOrDefault(m => string.Equals(m.Key, p.Key, System.StringComparison.OrdinalIgnoreCase)).Value ?? p.Key) + p.Value));
        }
    }

    public class SipConsoleCommandSequence
    {
        public string Host { get; set; }
        public int Port { get; set; }

        public List<SipConsoleCommand> Commands { get; private set; } = new List<SipConsoleCommand>();

        [JsonIgnore]
        public int Sequence
        {
            get
            {
                // Starting from -1, successive reads return 0 through 9 and then stay at 0.
                if (_seq != 9) return ++_seq;
                return 0;
            }
        }

        private int _seq = -1;

        public SipConsoleCommandSequence()
        {
        }

        public SipConsoleCommandSequence(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public List<SipConsoleCommand> AddCommand(SipConsoleCommand command)
        {
            // An unset Sequence becomes the highest existing one plus one, or 1 for an empty list.
            // For example, existing 1 and 3 give 4.
            command.Sequence = command.Sequence ?? (Commands.OrderByDescending(c => c.Sequence).FirstOrDefault()?.Sequence ?? 0) + 1;
            Commands.Add(command);
            return Commands;
        }

        public List<SipResponse> Run()
        {
            var responses = new List<SipResponse>();
            // The using declaration disposes the client when Run returns.
            using var client = new Belralin.Sip.sip2(Host, Port);
            client.Connect();

            foreach (var command in Commands.OrderBy(c => c.Sequence))
            {
                var commandString = command.ToCommandString();
                var resp = client.Custom(commandString);
                responses.Add(new SipResponse(command, resp.Response, resp.ResponseTime));
            }

            return responses.OrderBy(o => o.Command.Sequence).ToList();
        }
    }

    public class SipResponse
    {
        public SipConsoleCommand Command { get; set; }
        public string Received { get; set; }
        public long ResponseTime { get; set; }

        public SipResponse()
        {
        }

        public SipResponse(SipConsoleCommand command, string received, long responseTime)
        {
            Command = command;
            Received = received;
            ResponseTime = responseTime;
        }

        /// <summary>
        /// A command with no regex always counts as success. Otherwise a match anywhere in the
        /// reply suffices.
        /// </summary>
        public bool IsSuccess => string.IsNullOrWhiteSpace(Command.SuccessRegex) || System.Text.RegularExpressions.Regex.IsMatch(Received, Command.SuccessRegex);

        public override string ToString()
        {
            return $"{Command.Name} - {IsSuccess} - {Received}";
        }
    }
}
