/*
 * Checks the conversion between the JSON-shaped panel table and the keyed table of numeric values.
 * The checks cover the bundled file, a round trip through both forms, and inputs that must throw.
 * Panel builds a one-entry panel whose off set is always the single byte "00".
 */
using MIRIVO.Sys.DisplayControl.DisplayControlConstants;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MIRIVO.Sys.DisplayControl.Tests
{
    public class SettingsTests
    {
        private static PanelAuxInfo Panel(string vid, string pid, string addr, params string[] data) => new PanelAuxInfo
        {
            DisplayPidVid = new ManagedDisplayVidPid { Vid = vid, Pid = pid },
            AuxDataSet = new ManagedAuxDataSet
            {
                OnDataSet = new List<ManagedAuxData> { new ManagedAuxData { Addr = addr, Data = data.ToList() } },
                OffDataSet = new List<ManagedAuxData> { new ManagedAuxData { Addr = addr, Data = new List<string> { "00" } } }
            }
        };

        [Fact]
        public void BundledTableLoadsEveryPanel()
        {
            var managed = ManagedElpParameters.ManagedElpLookUpTable;
            Assert.NotEmpty(managed);
            // Both tables must hold the same number of panels, one key per panel.
            Assert.Equal(managed.Count, ManagedElpParameters.UnmanagedElpLookUpTable.Count);

            // Pairing by position relies on the keys coming out in the same order as the managed
            // list.
            foreach (var (panel, key) in managed.Zip(ManagedElpParameters.UnmanagedElpLookUpTable.Keys))
            {
                Assert.Equal(Convert.ToUInt16(panel.DisplayPidVid.Vid, 16), key.Vid);
                Assert.Equal(Convert.ToUInt16(panel.DisplayPidVid.Pid, 16), key.Pid);
                var parms = ManagedElpParameters.UnmanagedElpLookUpTable[key];
                Assert.Equal(panel.AuxDataSet.OnDataSet.Count, parms.OnParms.Length);
                Assert.Equal(panel.AuxDataSet.OffDataSet.Count, parms.OffParms.Length);
            }
        }

        [Fact]
        public void ManagedTableComesBackFromUnmanagedOne()
        {
            var given = new List<PanelAuxInfo> { Panel("06af", "0x3d9d", "0491", "0a", "FF"), Panel("1", "2", "3", "4") };

            // The round trip turns hex text into numbers and back, so leading zeros, a "0x" prefix
            // and letter case are not kept.
            var back = ManagedElpParameters.ConvertToManagedElpTable(ManagedElpParameters.ConvertToUnmanagedElpTable(given));

            // "06af" comes back as "6AF", "0x3d9d" as "3D9D" and "0a" as "A".
            var expected = new List<PanelAuxInfo> { Panel("6AF", "3D9D", "491", "A", "FF"), Panel("1", "2", "3", "4") };
            // The off byte "00" comes back as "0".
            expected.ForEach(panel => panel.AuxDataSet.OffDataSet[0].Data[0] = "0");
            // Comparing the JSON text checks every field without relying on how the types define
            // equality.
            Assert.Equal(JsonConvert.SerializeObject(expected), JsonConvert.SerializeObject(back));
        }

        [Fact]
        public void BadDataAndDuplicatePanelThrow()
        {
            // Data "100" is 256 in hex, one more than a byte can hold.
            Assert.Throws<OverflowException>(
                () => ManagedElpParameters.ConvertToUnmanagedElpTable(new List<PanelAuxInfo> { Panel("1", "2", "3", "100") }));
            // Vid "1" and "01" both parse to 1, so with the same Pid the two panels share a key.
            Assert.Throws<ArgumentException>(
                () => ManagedElpParameters.ConvertToUnmanagedElpTable(new List<PanelAuxInfo> { Panel("1", "2", "3", "4"), Panel("01", "2", "5", "6") }));
        }
    }
}
