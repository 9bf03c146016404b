/*
 * A display's vendor and product ids, used as the lookup key.
 */
namespace MIRIVO.Sys.DisplayControl.Content
{
    public struct DisplayVidPid
    {
        public ushort Vid;
        public ushort Pid;
    }
}
