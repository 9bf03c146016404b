/*
 * Runs the built example program as a child process with made-up video controllers and attached
 * panels, feeds it commands on standard input, and checks the lines it prints. Expected output
 * comes from the same ElpSettings.json the program bundles, so the tests follow the table instead
 * of fixed bytes. Attached gives a panel in the form the ATTACHED_PANELS variable takes, while
 * Printed, Writes and Sum rebuild what the program is expected to log or return for that panel.
 */
using MIRIVO.Sys.DisplayControl.DisplayControlConstants;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MIRIVO.Sys.DisplayControl.Tests
{
    /// <summary>
    /// Runs the example as users run it, one process a scenario, since the models keep the panel
    /// they found in static fields for the life of the process.
    /// </summary>
    public class ExampleTests
    {
        private const string Intel = "Intel(R) UHD Graphics 620";
        private const string Amd = "AMD Radeon(TM) Graphics";
        private const string UnlistedPanel = "1234:5678";

        /// <summary>
        /// Read once per test class load from the output folder, so Table[0] and Table[1] must
        /// exist in the bundled file.
        /// </summary>
        private static readonly List<PanelAuxInfo> Table = JsonConvert.DeserializeObject<List<PanelAuxInfo>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ElpSettings.json")));

        /// <summary>
        /// Keeps the ids as written in the JSON, for example "6af" stays "6af".
        /// </summary>
        private static string Attached(PanelAuxInfo panel) => $"{panel.DisplayPidVid.Vid}:{panel.DisplayPidVid.Pid}";

        /// <summary>
        /// The panel as the native stand-ins print it.
        /// </summary>
        private static string Printed(PanelAuxInfo panel) =>
            $"{Convert.ToUInt16(panel.DisplayPidVid.Vid, 16):X4}:{Convert.ToUInt16(panel.DisplayPidVid.Pid, 16):X4}";

        /// <summary>
        /// Gives one expected log line per AUX entry, in table order. For example, Addr "491" with
        /// Data "a", "FF" becomes "AUX write 06AF:3D9D 0x491: 0A FF".
        /// </summary>
        private static List<string> Writes(PanelAuxInfo panel, List<ManagedAuxData> set) => set.Select(aux =>
            $"AUX write {Printed(panel)} 0x{Convert.ToUInt32(aux.Addr, 16):X}:" +
            string.Concat(aux.Data.Select(data => $" {Convert.ToByte(data, 16):X2}"))).ToList();

        /// <summary>
        /// Adds every data byte of the set as a number, so Data "0a", "FF" sums to 10 + 255 = 265.
        /// </summary>
        private static int Sum(List<ManagedAuxData> set) => set.SelectMany(aux => aux.Data).Sum(data => Convert.ToByte(data, 16));

        /// <summary>
        /// Starts a fresh process for each call, so no state carries over from one scenario to the
        /// next.
        /// </summary>
        private static List<string> Run(string controllers, string panels, params string[] input)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["VIDEO_CONTROLLERS"] = controllers;
            start.Environment["ATTACHED_PANELS"] = panels;

            using var process = Process.Start(start);
            // All commands go in at once, and closing the input ends the example's read loop so it
            // calls Terminated and exits.
            process.StandardInput.Write(string.Join("\n", input) + "\n");
            process.StandardInput.Close();
            // Reading to the end before waiting keeps a full output pipe from blocking the child
            // while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // Trims '\r' so lines compare equal whatever line ending the child writes.
            return output.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        }

        private static List<string> AuxWrites(List<string> output) => output.Where(line => line.StartsWith("AUX write")).ToList();

        [Fact]
        public void SupportAnswersWhetherAnAttachedPanelIsListed()
        {
            // One listed panel among the attached ones is enough for a True answer.
            Assert.Contains("ResponseElpSupport True", Run(Intel, $"{UnlistedPanel},{Attached(Table[0])}", "support"));

            var unlisted = Run(Intel, UnlistedPanel, "support", "elp on");
            Assert.Contains("ResponseElpSupport False", unlisted);
            Assert.Empty(AuxWrites(unlisted));
        }

        [Fact]
        public void ElpOnOffOnIntelWritesOnlyChanges()
        {
            // Only one on set and one off set are expected, so the repeated "elp on" and the
            // unrecognised "elp maybe" must write nothing.
            var output = Run(Intel, Attached(Table[0]), "elp on", "elp on", "elp maybe", "elp off");

            var set = Table[0].AuxDataSet;
            Assert.Equal(Writes(Table[0], set.OnDataSet).Concat(Writes(Table[0], set.OffDataSet)), AuxWrites(output));
        }

        [Fact]
        public void ElpOnOnAmdWritesThroughItsHelper()
        {
            var output = Run(Amd, Attached(Table[1]), "elp on");

            Assert.Equal(Writes(Table[1], Table[1].AuxDataSet.OnDataSet), AuxWrites(output));
            Assert.Contains("Set ELP result = Sucecess wrote to TCON", output);
        }

        [Fact]
        public void DisplayOnSendsTheLastStateAgain()
        {
            // Turning the display back on is expected to write the on set again without a new elp
            // command.
            var output = Run(Intel, Attached(Table[0]), "elp on", "display off", "display on");

            var on = Writes(Table[0], Table[0].AuxDataSet.OnDataSet);
            Assert.Equal(on.Concat(on), AuxWrites(output));
        }

        [Theory]
        [InlineData("Intel(R) Arc with AMD Radeon(TM)", "Intel")]
        [InlineData("Microsoft Basic Display Adapter;Radeon Pro W6400", "AMD")]
        [InlineData("Matrox G200eR", "none")]
        public void VideoControllerNamePicksTheModel(string controllers, string model)
        {
            // The first case names both vendors and still expects Intel, and the second finds AMD
            // in the second of two ';'-separated names.
            var output = Run(controllers, Attached(Table[0]), "support", "elp on");

            Assert.Contains($"ResponseElpSupport {model != "none"}", output);
            Assert.Equal(model == "none" ? 0 : Table[0].AuxDataSet.OnDataSet.Count, AuxWrites(output).Count);
            Assert.Equal(model == "AMD", output.Any(line => line.StartsWith("Set ELP result = ")));
            Assert.Equal(model == "none", output.Contains("_elpModel is null"));
        }

        [Fact]
        public void ValidateSumsTheSetAndTestRunsTheSample()
        {
            // The third word picks the on or off set for validate, and each vendor's test result
            // is checked separately.
            var output = Run(Intel, Attached(Table[1]), "validate intel on", "validate amd off", "test intel", "test amd");

            Assert.Equal(new[]
            {
                $"ValidateElpCmd = {Sum(Table[1].AuxDataSet.OnDataSet)}",
                $"ValidateElpCmd = {Sum(Table[1].AuxDataSet.OffDataSet)}",
                "TestRawSampleCode = 0",
                "TestRawSampleCode = -1"
            }, output.Where(line => line.StartsWith("ValidateElpCmd") || line.StartsWith("TestRawSampleCode")));
            Assert.Contains($"Test: panel {Printed(Table[1])}", output);
        }
    }
}
