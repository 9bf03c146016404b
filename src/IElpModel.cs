/*
 * Contract for switching ELP on or off, listing attached displays' ids, and validating the
 * commands.
 */
using MIRIVO.Sys.DisplayControl.Content;

namespace MIRIVO.Sys.DisplayControl
{
    public interface IElpModel
    {
        int SetELP(bool onOff);

        void GetVidPids(ref DisplayVidPid[] displayVidPids,ref int length);

        int TestRawSampleCode();

        int ValidateElpCmd(bool onOff);
    }
}
