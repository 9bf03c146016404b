using MIRIVO.Cross.Logging;
using MIRIVO.Sys.DisplayControl.Content;
using MIRIVO.Sys.DisplayControl.DisplayControlConstants;
using System;
using System.Runtime.InteropServices;

namespace MIRIVO.Sys.DisplayControl
{
    /// <summary>
    /// Wraps the native helper library for the panel power-saving feature; all native calls go
    /// through static state shared by every instance.
    /// </summary>
    public class IntelElpModel: IElpModel
    {
        private const string _dllPath = "IntelELPHelperDll.dll";
        /// <summary>
        /// Null means the attached panels have not been checked yet; once set to true or false it
        /// is never reset, so a panel swap is not picked up until the process restarts.
        /// </summary>
        private static bool? _panelInTheList = null;
        /// <summary>
        /// Only meaningful when _panelInTheList is true; it then holds the first attached panel
        /// that has an entry in the lookup table.
        /// </summary>
        private static DisplayVidPid _thisPanel = new DisplayVidPid();
        private static IntelElpModel _instance = null;
        /// <summary>
        /// Serialises every native call and the one-time panel detection; SetELP and ValidateElpCmd
        /// take it and then call GetVidPids, which takes it again, and this works only because
        /// Monitor locks are re-entrant on the same thread.
        /// </summary>
        private static object _dllLock = new object();

        [DllImport(_dllPath)]
        static extern uint SetElp(in DisplayVidPid displayPidVid, AuxData[] intelAuxDatas, int length);

        /// <summary>
        /// The native side allocates the array and reports its element count; SizeParamIndex = 1
        /// tells the marshaller to read that count from the length argument.
        /// </summary>
        [DllImport(_dllPath)]
        static extern uint GetAllDisplayVidPid([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 1)] out DisplayVidPid[] displayPidVids, out int length);


        [DllImport(_dllPath)]
        static extern int ValidateElpCmd(in DisplayVidPid pidVid, AuxData[] auxDatas, int auxDataCount,  out int sum);

        [DllImport(_dllPath)]
        static extern int Test();

        /// <summary>
        /// Result codes of the native control library; the generic, 3D, media and display errors
        /// each sit in their own numeric block with start and end markers.
        /// </summary>
        public enum ctl_result_t : int
        {
            /// Success
            CTL_RESULT_SUCCESS = 0,
            /// Starting value for all generic/global errors, e.g., out of host
            /// memory
            CTL_RESULT_ERROR_GENERIC_START = 1073741824,

            /// Initialization error
            CTL_RESULT_ERROR_NOT_INITIALIZED = 1073741825,

            /// API version does not have matching DLL
            CTL_RESULT_ERROR_ALREADY_INITIALIZED = 1073741826,

            /// Device hung, reset, was removed, or driver update occurred
            CTL_RESULT_ERROR_DEVICE_LOST = 1073741827,

            /// Insufficient host memory to satisfy call
            CTL_RESULT_ERROR_OUT_OF_HOST_MEMORY = 1073741828,

            /// Insufficient device memory to satisfy call
            CTL_RESULT_ERROR_OUT_OF_DEVICE_MEMORY = 1073741829,

            /// Access denied due to permission level
            CTL_RESULT_ERROR_INSUFFICIENT_PERMISSIONS = 1073741830,

            /// Resource was previously deallocated
            CTL_RESULT_ERROR_NOT_AVAILABLE = 1073741831,

            /// Module is not Initialized
            CTL_RESULT_ERROR_UNINITIALIZED = 1073741832,

            /// Version passed in is not supported
            CTL_RESULT_ERROR_UNSUPPORTED_VERSION = 1073741833,

            /// Feature is unsupported, or no longer supported
            CTL_RESULT_ERROR_UNSUPPORTED_FEATURE = 1073741834,

            /// Generic error code for invalid arguments
            CTL_RESULT_ERROR_INVALID_ARGUMENT = 1073741835,

            /// Handle argument is not valid
            CTL_RESULT_ERROR_INVALID_NULL_HANDLE = 1073741836,

            /// Pointer argument may not be nullptr
            CTL_RESULT_ERROR_INVALID_NULL_POINTER = 1073741837,

            /// Size argument is invalid (e.g., must not be zero)
            CTL_RESULT_ERROR_INVALID_SIZE = 1073741838,

            /// Size argument is not supported by the device (e.g., too large)
            CTL_RESULT_ERROR_UNSUPPORTED_SIZE = 1073741839,

            /// Image format is not supported by the device
            CTL_RESULT_ERROR_UNSUPPORTED_IMAGE_FORMAT = 1073741840,

            /// Data read is invalid, corrupted or doesnt exist
            CTL_RESULT_ERROR_DATA_READ = 1073741841,

            /// Data write is failed
            CTL_RESULT_ERROR_DATA_WRITE = 1073741842,

            /// Data not found in database
            CTL_RESULT_ERROR_DATA_NOT_FOUND = 1073741843,

            /// Feature or function not implemented
            CTL_RESULT_ERROR_NOT_IMPLEMENTED = 1073741844,

            /// An OS call failed
            CTL_RESULT_ERROR_OS_CALL = 1073741845,

            /// An kernel-mode-driver call failed (e.g., DeviceIoControl,
            /// ioctl...)
            CTL_RESULT_ERROR_KMD_CALL = 1073741846,

            /// Unload failed
            CTL_RESULT_ERROR_UNLOAD = 1073741847,

            /// Zet Loader failed
            CTL_RESULT_ERROR_ZE_LOADER = 1073741848,

            /// Invalid operation type
            CTL_RESULT_ERROR_INVALID_OPERATION_TYPE = 1073741849,

            /// OS Interface Handle NULL
            CTL_RESULT_ERROR_NULL_OS_INTERFACE = 1073741850,

            /// OS Adapater Handle NULL
            CTL_RESULT_ERROR_NULL_OS_ADAPATER_HANDLE = 1073741851,

            /// OS Display Output Handle NULL
            CTL_RESULT_ERROR_NULL_OS_DISPLAY_OUTPUT_HANDLE = 1073741852,

            /// Wait timed out.
            CTL_RESULT_ERROR_WAIT_TIMEOUT = 1073741853,

            /// Persistance not supported
            CTL_RESULT_ERROR_PERSISTANCE_NOT_SUPPORTED = 1073741854,

            /// Platform library unsupported
            CTL_RESULT_ERROR_PLATFORM_NOT_SUPPORTED = 1073741855,

            /// Application UID not found in registry
            CTL_RESULT_ERROR_UNKNOWN_APPLICATION_UID = 1073741856,

            /// Invalid enumeration
            CTL_RESULT_ERROR_INVALID_ENUMERATION = 1073741857,

            /// Generic error code for unknown errors
            CTL_RESULT_ERROR_UNKNOWN = 1073807359,

            /// Ending value for all generic/global errors, e.g., out of host
            /// memory
            CTL_RESULT_ERROR_GENERIC_END = 1073807359,

            /// Starting value for all 3D errors
            CTL_RESULT_ERROR_3D_START = 1610612736,

            ///Ending value for all 3D errors
            CTL_RESULT_ERROR_3D_END = 1610678271,

            /// Starting value for all Media errors.
            CTL_RESULT_ERROR_MEDIA_START = 1342177280,

            /// Ending value for all Media errors
            CTL_RESULT_ERROR_MEDIA_END = 1342242815,

            /// Starting value for all Display errors
            CTL_RESULT_ERROR_DISPLAY_START = 1207959552,

            /// Invalid Aux Access flag.
            CTL_RESULT_ERROR_INVALID_AUX_ACCESS_FLAG = 1207959553,

            /// Invalid Sharpness Filter Flag
            CTL_RESULT_ERROR_INVALID_SHARPNESS_FILTER_FLAG = 1207959554,

            /// Display is not attached
            CTL_RESULT_ERROR_DISPLAY_NOT_ATTACHED = 1207959555,

            /// Display is not in active state
            CTL_RESULT_ERROR_DISPLAY_NOT_ACTIVE = 1207959556,

            /// Invalid feature optimization flag
            CTL_RESULT_ERROR_INVALID_POWERFEATURE_OPTIMIZATION_FLAG = 1207959557,

            /// Invalid powersource type for DPST
            CTL_RESULT_ERROR_INVALID_POWERSOURCE_TYPE_FOR_DPST = 1207959558,

            /// Invalid Pixel transformation query config type
            CTL_RESULT_ERROR_INVALID_PIXTX_GET_CONFIG_QUERY_TYPE = 1207959559,

            /// Invalid Pixel transformation query op type
            CTL_RESULT_ERROR_INVALID_PIXTX_SET_CONFIG_OPERATION_TYPE = 1207959560,

            /// Invalid Pixel transformation #No of samples for the setconfig
            CTL_RESULT_ERROR_INVALID_SET_CONFIG_NUMBER_OF_SAMPLES = 1207959561,

            /// Invalid Pixel transformation Block Id specified in SetConfig
            CTL_RESULT_ERROR_INVALID_PIXTX_BLOCK_ID = 1207959562,

            /// Insufficient allocated block memory in command.
            CTL_RESULT_ERROR_INSUFFICIENT_PIXTX_BLOCK_CONFIG_MEMORY = 1207959563,

            /// Ending value for all Display errors
            CTL_RESULT_ERROR_DISPLAY_END = 1208025087,

            /// Internal invalid value
            CTL_RESULT_MAX = 1208025088,
        }
        /// <summary>
        /// Lazy singleton with no lock, so two threads calling at the same time may each create an
        /// instance; this is harmless because all state is static.
        /// </summary>
        public static IntelElpModel GetInstance()
        {
            if( _instance == null ) 
            { 
                _instance = new IntelElpModel();
            }
            return _instance;
        }

        /// <summary>
        /// Returns 0 on success or when no supported panel is attached, a ctl_result_t value if the
        /// native call fails, and 9 if an exception is thrown.
        /// </summary>
        public int SetELP(bool onOff)
        {
            lock (_dllLock)
            { 
                try
                {
                    ctl_result_t resultCode = ctl_result_t.CTL_RESULT_SUCCESS;

                    // Detection runs on the first call only; later calls reuse the cached result.
                    if (_panelInTheList == null)
                    {
                        // The one-element array is only a placeholder, because GetVidPids replaces
                        // it through the out parameter.
                        var panels = new DisplayVidPid[1];
                        var count = 0;

                        GetVidPids(ref panels, ref count);
                        // This is set before the scan, so a failed or empty enumeration is still
                        // cached as "not supported" and is not retried.
                        _panelInTheList = false;

                        if (panels != null)
                        {
                            foreach (var panel in panels)
                            {
                                // The match relies on struct equality of Vid and Pid, so the table
                                // keys must be parsed exactly as the native side reports them.
                                if (ManagedElpParameters.UnmanagedElpLookUpTable.ContainsKey(panel))
                                {
                                    _panelInTheList = true;
                                    _thisPanel = panel;
                                    break;
                                }
                            }
                        }
                    }

                    if (_panelInTheList == true)
                    {
                        SysLoggingHelper.Log(
                            $"thisPanel.Pid = {_thisPanel.Pid:X} thisPanel.Vid = {_thisPanel.Vid:X}"
                        );

                        var auxDatas = onOff 
                            ? ManagedElpParameters.UnmanagedElpLookUpTable[_thisPanel].OnParms 
                            : ManagedElpParameters.UnmanagedElpLookUpTable[_thisPanel].OffParms;

                        uint result = SetElp(_thisPanel, auxDatas, auxDatas.Length);

                        // Enum.TryParse also accepts numbers that have no named member, so an
                        // unlisted code parses as success here and is returned without a log line.
                        if (Enum.TryParse(result.ToString(), out resultCode))
                        {
                            if (resultCode != ctl_result_t.CTL_RESULT_SUCCESS)
                            {
                                SysLoggingHelper.Log(
                                    $"IntelELPHelper.SetELP() failed: {resultCode}"
                                );
                            }
                        }
                        else
                        {
                            SysLoggingHelper.Log(
                                $"IntelELPHelper.SetELP() parse return code failed: {result}"
                            );
                        }
                    }

                    // Stays CTL_RESULT_SUCCESS when no supported panel was found, so callers
                    // cannot tell "not supported" apart from "applied".
                    return (int)resultCode;
                }
                catch (Exception e)
                {
                    SysLoggingHelper.Log(
                        $"Set ELP something went wrong {e}"
                    );
                    return 9;
                }
            }
        }

        /// <summary>
        /// Returns the sum produced by the native validation, not the result code; it returns 0
        /// when no panel matches and 999 if an exception is thrown.
        /// </summary>
        public int ValidateElpCmd(bool onOff)
        {
            lock (_dllLock)
            {
                try
                {
                    ctl_result_t resultCode = ctl_result_t.CTL_RESULT_SUCCESS;

                    if (_panelInTheList == null)
                    {
                        var panels = new DisplayVidPid[1];
                        var count = 0;

                        GetVidPids(ref panels, ref count);
                        _panelInTheList = false;

                        if (panels != null)
                        {
                            foreach (var panel in panels)
                            {
                                if (ManagedElpParameters.UnmanagedElpLookUpTable.ContainsKey(panel))
                                {
                                    _panelInTheList = true;
                                    _thisPanel = panel;
                                    break;
                                }
                            }
                        }
                    }
                    // Stays 0 when no supported panel is attached.
                    int sum = 0;

                    if (_panelInTheList == true)
                    {
                        SysLoggingHelper.Log(
                            $"thisPanel.Pid = {_thisPanel.Pid:X} thisPanel.Vid = {_thisPanel.Vid:X}"
                        );

                        var auxDatas = onOff
                            ? ManagedElpParameters.UnmanagedElpLookUpTable[_thisPanel].OnParms
                            : ManagedElpParameters.UnmanagedElpLookUpTable[_thisPanel].OffParms;

                        int result = ValidateElpCmd(_thisPanel, auxDatas, auxDatas.Length, out sum);

                        if (Enum.TryParse(result.ToString(), out resultCode))
                        {
                            if (resultCode != ctl_result_t.CTL_RESULT_SUCCESS)
                            {
                                SysLoggingHelper.Log(
                                    $"IntelELPHelper.SetELP() failed: {resultCode}"
                                );
                            }
                        }
                        else
                        {
                            SysLoggingHelper.Log(
                                $"IntelELPHelper.SetELP() parse return code failed: {result}"
                            );
                        }
                    }

                    return sum;
                }
                catch (Exception e)
                {
                    SysLoggingHelper.Log(
                        $"Get ELP something went wrong {e}"
                    );
                    return 999;
                }
            }
        }

        /// <summary>
        /// If the native call fails, the caller gets whatever array the marshaller produced; SetELP
        /// and ValidateElpCmd check it for null before scanning it.
        /// </summary>
        public void GetVidPids(ref DisplayVidPid[] displayVidPids, ref int length)
        {
            lock (_dllLock)
            {
                uint result = 0;

                try 
                { 
                    result = GetAllDisplayVidPid(out displayVidPids, out length);

                    // This throws if the returned array is null; the catch below then logs the
                    // exception and returns.
                    foreach (var panel in displayVidPids)
                    {
                        SysLoggingHelper.Log(
                            $"GetAllDisplayVidPid panel.PID={panel.Pid:X}, panel.vid={panel.Vid:X}"
                        );
                    }

                    // A result that cannot be parsed is not logged.
                    if (Enum.TryParse(result.ToString(), out ctl_result_t returnStatus))
                    {
                        if (returnStatus != ctl_result_t.CTL_RESULT_SUCCESS)
                        {
                            SysLoggingHelper.Log(
                                $"IntelELPHelper.GetVidPids() failed: {returnStatus}"
                            );
                        }
                    }

                    return;
                }
                catch (Exception e)
                {
                    SysLoggingHelper.Log(
                        $"Set GetVidPids something went wrong {e}"
                    );
                    return;
                }
            }
        }
        public int TestRawSampleCode()
        { 
            Test();
            return 0;
        }
    }
}
