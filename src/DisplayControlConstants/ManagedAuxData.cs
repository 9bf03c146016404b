/*
 * String-based shapes of the JSON ELP settings: each panel's ids plus its on and off lists of
 * address and data entries, all written as hexadecimal text.
 */
using System.Collections.Generic;

namespace MIRIVO.Sys.DisplayControl.DisplayControlConstants
{
    public class ManagedAuxDataSet
    {
        public List<ManagedAuxData> OnDataSet { get; set; }
        public List<ManagedAuxData> OffDataSet { get; set; }
    }
    public class ManagedAuxData
    {
        public string Addr { get; set; }
        public List<string> Data { get; set; }
    }
    public class ManagedDisplayVidPid
    {
        public string Vid { get; set; }
        public string Pid { get; set; }
    }
}
