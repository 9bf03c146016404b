/*
 * Groups AuxData entries with the vendor and product ids of one display.
 */
using MIRIVO.Sys.DisplayControl.DisplayControlConstants;

namespace MIRIVO.Sys.DisplayControl.Content
{
    public struct IntelAuxContent
    {
        public AuxData[] IntelAuxData;
        public DisplayVidPid DisplayPidVid;
    }
}
