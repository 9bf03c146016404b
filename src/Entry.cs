/*
 * Wires display-control support into the background service. The constructor detects the video
 * controller through WMI, gets the matching model from the factory and decides support by checking
 * whether any connected panel is in the lookup table. Pipe commands either report that support
 * flag or switch the panel setting on or off, and the last requested state is remembered. When
 * support exists, each change to TargetOn resends that remembered state. Termination frees the
 * native parameter data.
 */
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Cross.Logging;
using MIRIVO.Sys.Basic;
using MIRIVO.Sys.CommonLib.DisplayStateHelper;
using MIRIVO.Sys.DisplayControl.Content;
using MIRIVO.Sys.DisplayControl.Enums;
using System;
using System.Management;

namespace MIRIVO.Sys.DisplayControl
{
    /// <summary>
    /// MIRIVO.Sys.DisplayControl Entry
    /// </summary>
    public class Entry : BaseEntry
    {
        // Constant Variables
        readonly private bool _isSupportELP;
        readonly private VideoControllerType videoControllerType;
        readonly private IElpModel _elpModel;
        /// <summary>
        /// Last state requested over the pipe, starting false. Because of that starting value, an
        /// off request arriving before any on request is skipped as unchanged.
        /// </summary>
        private bool isElpOn;

        private const string _intelVideoControllerKeyword = "Intel";
        private const string _amdVideoControllerKeyword1 = "AMD";
        private const string _amdVideoControllerKeyword2 = "Radeon";

        /// <summary>
        /// Constructor
        /// </summary>
        public Entry()
        {
            // Order matters: the factory needs the controller type, and CheckElpSupport needs
            // _elpModel already assigned.
            videoControllerType = GetVideoControllerType();

            _elpModel = ElpFactory.GetInstance(videoControllerType);

            _isSupportELP = CheckElpSupport();

            // Subscribed whether or not support exists, so RequestElpSupport is always answered,
            // including with false.
            SysPipeServer.OnCommandReceived += SysPipeServer_OnCommandReceived;

            if (_isSupportELP)
            {
                // Display-state tracking starts only when a matching panel was found.
                DisplayStateHelper.Initial();
                DisplayStateHelper.DisplayStateChangedEvent += DisplayStateHelper_DisplayStateChangedEvent;
            }
        }


        // event handler
        /// <summary>
        /// Terminate event handler
        /// </summary>
        public override void Terminated()
        {
            FreeAuxDataHelper.FreeAuxDataPtr();
        }


        // local functions
        /// <summary>
        /// Get VideoControllerType
        /// </summary>
        /// <returns>VideoControllerType</returns>
        private VideoControllerType GetVideoControllerType()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                using (var results = searcher.Get())
                {
                    // Controllers are checked in enumeration order, and the first Name that
                    // contains a keyword decides the type; later adapters are never examined.
                    // string.Contains here is ordinal and case-sensitive.
                    foreach (var obj in results)
                    using (obj)
                    {
                        var controller = obj.Properties["Name"];
                        var value = (string)controller.Value;

                        if (!string.IsNullOrEmpty(value))
                        {
                            // The first keyword is tested before the other two, so a name
                            // containing keywords of both kinds is typed by the first.
                            if (value.Contains(_intelVideoControllerKeyword))
                            {
                                return VideoControllerType.Intel;
                            }
                            else if (value.Contains(_amdVideoControllerKeyword1) || value.Contains(_amdVideoControllerKeyword2))
                            {
                                return VideoControllerType.AMD;
                            }
                        }
                    }

                    //No intel, no AMD, return unknown.
                    return VideoControllerType.Unknown;
                }
            }
            catch (Exception e)
            {
                // A WMI failure yields Unknown, so the factory returns null and CheckElpSupport
                // reports false.
                Console.WriteLine($"GetProcessorType() Error: {e}");
                return VideoControllerType.Unknown;
            }
        }



        /// <summary>
        /// Display Event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayStateHelper_DisplayStateChangedEvent(object sender, DisplayState e)
        {
            SysLoggingHelper.Log(
                $"DisplayControl.DisplayStateChanged: {e.ToString()}");

            try
            {
                // Each TargetOn resends the remembered state, even when it was never changed from
                // false; other states are only logged.
                if (e == DisplayState.TargetOn)
                {
                    if (_elpModel != null && _isSupportELP)
                    {
                        _elpModel.SetELP(isElpOn);
                    }
                }
            }
            catch (Exception err)
            {
                SysLoggingHelper.Log($"SetELP exception: {err.ToString()}");
            }
        }


        /// <summary>
        /// SysPipeServer Event Handle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SysPipeServer_OnCommandReceived(object sender, CommandEventArgs e)
        {
            SysLoggingHelper.Log(
                $"DisplayControl receives command'{e.Command}', ContentType'{e.ContentType}', Content'{e.Content}'");

            // Switch ELP signal and reset ELP signal command
            if (e.Command == Command.RequestElpOnOff) //Command: 9
            {
                // Content must be a bool, and a request equal to isElpOn is skipped, so repeated
                // identical requests make no native call.
                if (e.ContentType == typeof(bool) && _elpModel != null && _isSupportELP)
                {
                    if ((bool)e.Content != isElpOn)
                    {
                        SysLoggingHelper.Log(
                            $"Set ELP as {e.Content}");

                        _elpModel.SetELP((bool)e.Content);
                        // Stored whatever SetELP returned, because its status code is not checked.
                        isElpOn = (bool)e.Content;     
                    }
                }
                else if (_elpModel == null)
                {
                    SysLoggingHelper.Log("_elpModel is null");
                }
            }

            // Response if os support elp model.
            else if (e.Command == Command.RequestElpSupport)//Command: 10
            {
                SysPipeServer.SendToClient(Command.ResponseElpSupport, _isSupportELP);
                SysLoggingHelper.Log(
                    $"Command.ResponseElpSupport response as {_isSupportELP}");
            }
        }

        /// <summary>
        /// Check is support ELP or not
        /// if the list not empty, display support ELP
        /// if the list is empty, display is not support ELP
        /// </summary>
        /// <returns>return is support ELP or not</returns>
        private bool CheckElpSupport()
        {
            // Runs the same first-match search as the model but keeps no cache. The one-element
            // array is replaced by the model's out result, and length is unused.
            DisplayVidPid[] displayVidPids = new DisplayVidPid[1];
            int length = 0;

            // A null model, as for an Unknown controller, means no support, and no enumeration is
            // attempted.
            if (_elpModel != null)
            {
                _elpModel.GetVidPids(ref displayVidPids, ref length);

                // check is there any match panel or not
                if (displayVidPids != null)
                {
                    foreach (var displayVidPid in displayVidPids)
                    {
                        if (DisplayControlConstants.ManagedElpParameters.UnmanagedElpLookUpTable.ContainsKey(displayVidPid))
                        {
                            SysLoggingHelper.Log($"Support ELP PID={displayVidPid.Pid:X}h VID={displayVidPid.Vid:X}h");
                            return true;
                        }
                    }
                }
            }

            SysLoggingHelper.Log(
                $"MIRIVO.Sys.DisplayControl.CheckElpSupport(): Not support ELP");

            return false;
        }
    }
}
