/*
 * Loads the ELP settings from a JSON resource embedded in the assembly and turns them into a
 * dictionary keyed by display ids, whose entries hold on and off AuxData arrays backed by
 * unmanaged memory. The static constructor does both steps once, on first use of the class, so if
 * the resource is missing or malformed every later access fails.
 */
using MIRIVO.Cross.Logging;
using MIRIVO.Sys.DisplayControl.Content;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MIRIVO.Sys.DisplayControl.DisplayControlConstants
{

    /// <summary>
    /// Unmanaged form of one panel's settings: the entries for switching ELP on and those for
    /// switching it off.
    /// </summary>
    public class AuxDataSet
    {
        public AuxData[] OnParms;
        public AuxData[] OffParms;
    }

    public class PanelAuxInfo
    {
        public ManagedDisplayVidPid DisplayPidVid { get; set; }
        public ManagedAuxDataSet AuxDataSet { get; set; }
    }

    public static class ManagedElpParameters
    {
        /// <summary>
        /// Manifest resource name; if it does not match the embedded file,
        /// GetManifestResourceStream returns null and the StreamReader constructor throws.
        /// </summary>
        private const string _elpSettings = "MIRIVO.Sys.DisplayControl.JSON.ElpSettings.json";

        public static List<PanelAuxInfo> ManagedElpLookUpTable { get; set; }
        /// <summary>
        /// Built once from ManagedElpLookUpTable; assigning a new managed table does not rebuild
        /// it.
        /// </summary>
        public static Dictionary<DisplayVidPid, AuxDataSet> UnmanagedElpLookUpTable { get; set; }

        static ManagedElpParameters()
        {
            var assembly = Assembly.GetExecutingAssembly();

            using (var stream = assembly.GetManifestResourceStream(_elpSettings))
            using (var reader = new System.IO.StreamReader(stream))
            {
                  // An empty or "null" JSON document gives a null list, which makes the conversion
                  // below throw.
                  ManagedElpLookUpTable = JsonConvert.DeserializeObject<List<PanelAuxInfo>>(reader.ReadToEnd());
            }

            UnmanagedElpLookUpTable = ConvertToUnmanagedElpTable(ManagedElpLookUpTable);
        }

        /// <summary>
        /// Parses every hex string into numbers and copies each data list into a new unmanaged
        /// buffer through the AuxData constructor; buffers stay recorded until
        /// FreeAuxDataHelper.FreeAuxDataPtr runs.
        /// </summary>
        public static Dictionary<DisplayVidPid, AuxDataSet> ConvertToUnmanagedElpTable(
            List<PanelAuxInfo> managedElpTable
        )
        {
            var unmanagedElpTable = new Dictionary<DisplayVidPid, AuxDataSet>();

            foreach (var panel in managedElpTable)
            {
                // Ids are parsed as hexadecimal, so "1A2B" becomes 6699; a value above FFFF throws
                // OverflowException.
                var vidPid = new DisplayVidPid
                {
                    Pid = Convert.ToUInt16(panel.DisplayPidVid.Pid, 16), 
                    Vid = Convert.ToUInt16(panel.DisplayPidVid.Vid, 16)
                };

                // On
                var onParms = new AuxData[panel.AuxDataSet.OnDataSet.Count];
                var i = 0;

                foreach (var managedAuxData in panel.AuxDataSet.OnDataSet)
                {
                    var dataByteArray = new byte[managedAuxData.Data.Count];
                    var j = 0;

                    foreach (var dataStr in managedAuxData.Data)
                    {
                        // Each element is one hex byte, e.g. "FF" gives 255; "100" throws
                        // OverflowException and non-hex text throws FormatException.
                        dataByteArray[j] = Convert.ToByte(dataStr, 16);
                        j++;
                    }

                    // The length passed is the list count, equal to the byte array length, so the
                    // whole array is copied.
                    onParms[i] = new AuxData(
                        Convert.ToUInt32(managedAuxData.Addr, 16),
                        dataByteArray,
                        (uint)managedAuxData.Data.Count
                    );

                    i++;
                }

                // Off
                var offParms = new AuxData[panel.AuxDataSet.OffDataSet.Count];
                i = 0;
                
                foreach (var managedAuxData in panel.AuxDataSet.OffDataSet)
                {
                    var dataByteArray = new byte[managedAuxData.Data.Count];
                    var j = 0;

                    foreach (var dataStr in managedAuxData.Data)
                    {
                        dataByteArray[j] = Convert.ToByte(dataStr, 16);
                        j++;
                    }

                    offParms[i] = new AuxData(
                        Convert.ToUInt32(managedAuxData.Addr, 16),
                        dataByteArray,
                        (uint)managedAuxData.Data.Count
                    );

                    i++;
                }

                // Add throws ArgumentException when two panels share the same ids, which aborts
                // the static constructor.
                unmanagedElpTable.Add(vidPid, new AuxDataSet
                {

                    OffParms = offParms,
                    OnParms = onParms
                }) ;

            }
            return unmanagedElpTable;
        }

        /// <summary>
        /// Reverse of ConvertToUnmanagedElpTable: copies DataLen bytes out of each buffer, which
        /// must not have been freed yet, and formats numbers as uppercase hex without padding, so
        /// byte 0x0A comes back as "A".
        /// </summary>
        public static List<PanelAuxInfo> ConvertToManagedElpTable(
            Dictionary<DisplayVidPid, AuxDataSet> unmanagedElpTable
        )
        {
            var managedElpTable = new List<PanelAuxInfo>();

            foreach (var eachPanel in unmanagedElpTable)
            {
                // With "X", Pid 6699 becomes "1A2B", which parses back to the same number.
                var displayPidVid = new ManagedDisplayVidPid
                {
                    Pid = eachPanel.Key.Pid.ToString("X"),
                    Vid = eachPanel.Key.Vid.ToString("X")
                };

                var managedAuxDataSet = new ManagedAuxDataSet
                {
                    OnDataSet = new List<ManagedAuxData>(),
                    OffDataSet = new List<ManagedAuxData>()
                };

                foreach (var onParm in eachPanel.Value.OnParms)
                {
                    var managedAuxData = new ManagedAuxData();

                    managedAuxData.Addr = onParm.Addr.ToString("X");
                    managedAuxData.Data = new List<string>();

                    var dataByteArray = new byte[onParm.DataLen];
                    Marshal.Copy(onParm.Data, dataByteArray, 0, (int)onParm.DataLen);

                    foreach (var dataByte in dataByteArray)
                    {
                        managedAuxData.Data.Add(
                            dataByte.ToString("X")
                        );
                    }

                    managedAuxDataSet.OnDataSet.Add(managedAuxData);
                }

                foreach (var offParm in eachPanel.Value.OffParms)
                {
                    var managedAuxData = new ManagedAuxData();

                    managedAuxData.Addr = offParm.Addr.ToString("X");
                    managedAuxData.Data = new List<string>();

                    var dataByteArray = new byte[offParm.DataLen];
                    Marshal.Copy(offParm.Data, dataByteArray, 0, (int)offParm.DataLen);

                    foreach (var dataByte in dataByteArray)
                    {
                        managedAuxData.Data.Add(
                            dataByte.ToString("X")
                        );
                    }

                    managedAuxDataSet.OffDataSet.Add(managedAuxData);
                }

                // Output follows the dictionary's enumeration order, which need not match the
                // original JSON order.
                managedElpTable.Add(
                    new PanelAuxInfo
                    {
                        DisplayPidVid = displayPidVid,
                        AuxDataSet = managedAuxDataSet
                    }
                );
            }

            return managedElpTable;
        }
    }
}
