using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using sip_console.Configuration;
using Xunit;

namespace sip_console.Tests
{
    // Tests that redirect Console stay in this one class: xunit runs classes in parallel.
    public class SipConsoleTests
    {
        /// <summary>
        /// Port 0 lets the listener pick a free port. The listener is never stopped, so it keeps
        /// serving for the rest of the test run.
        /// </summary>
        private static readonly int Port = ((IPEndPoint)SipServer.Server.Start(0).LocalEndpoint).Port;

        /// <summary>
        /// Calls the program's entry point through reflection with the given arguments. The finally
        /// block restores Console.Out even when Main throws, so later tests do not write into a
        /// stale StringWriter.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(SipConsoleCommandSequence).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        private static SipConsoleCommand Login(string name, string password, int? sequence = null)
        {
            return new SipConsoleCommand
            {
                Sequence = sequence,
                Name = name,
                Method = "93",
                FixedFields = "00",
                VariableFields = { ["sipUsername"] = "sip", ["sipPassword"] = password },
                SuccessRegex = "^941"
            };
        }

        [Fact]
        public void MainWithoutArgumentPrintsUsage()
        {
            Assert.StartsWith("Usage:", RunMain());
        }

        [Fact]
        public void MainPrintsOneChannelPerCommandInSequenceOrder()
        {
            var sequence = new SipConsoleCommandSequence("localhost", Port);
            sequence.Commands.Add(Login("Empty password", "", 2));
            sequence.Commands.Add(Login("Good login", "secret", 1));
            var file = Path.GetTempFileName();
            File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(sequence));

            var output = RunMain(file);

            // "Good login" has Sequence 1 and is expected before "Empty password", which has
            // Sequence 2, even though it was added second. Each command should show value 1 or 0
            // according to whether its login succeeded.
            Assert.Matches(new Regex(@"<channel>Good login</channel>\s*<value>1</value>[\s\S]*<channel>Empty password</channel>\s*<value>0</value>"), output);
        }

        [Fact]
        public void ToCommandStringMapsFieldsAndFillsDates()
        {
            var command = new SipConsoleCommand
            {
                Method = "09",
                FixedFields = "N{now}",
                VariableFields = { ["ITEMBARCODE"] = "item", ["AO"] = "library" }
            };

            // {now} should expand to an 8-digit date, four blanks and a 6-digit time. ITEMBARCODE
            // is expected to become AB, and each variable field should end with a pipe.
            Assert.Matches(new Regex(@"^09N\d{8} {4}\d{6}ABitem\|AOlibrary\|$"), command.ToCommandString());
        }

        [Fact]
        public void ShippedConfigGivesSettings()
        {
            // Reads the config file that sits next to the test binaries, so sip-console.dll.config
            // must be copied into the test output folder.
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppContext.BaseDirectory, "sip-console.dll.config") };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            var settings = (CustomSettings)config.GetSection("settings");

            Assert.Equal("prtg.standardlookups.boolean.statetrueok", settings.ValueLookupName);
            var server = Assert.Single(settings.SipServers.Cast<ServerElement>());
            Assert.Equal(("localhost", 6001), (server.Hostname, server.Port));
        }

        [Fact]
        public void SequenceNumbersCommandsAndRunsThemInOrder()
        {
            var sequence = new SipConsoleCommandSequence("localhost", Port);
            sequence.AddCommand(Login("First", "secret"));
            sequence.AddCommand(new SipConsoleCommand { Sequence = 0, Name = "Unknown", Method = "XX" });
            sequence.AddCommand(Login("Next", ""));

            var responses = sequence.Run();

            Assert.Equal(new[] { "Unknown - True - 96", "First - True - 941", "Next - False - 940" }, responses.Select(r => r.ToString()));
            // The expected values show AddCommand numbering the two commands without a sequence as
            // 1 and 2, after the existing 0.
            Assert.Equal(new int?[] { 0, 1, 2 }, responses.Select(r => r.Command.Sequence));
        }
    }
}
