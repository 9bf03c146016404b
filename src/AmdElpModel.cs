/*
 * Sends panel-specific on or off parameter arrays to a native helper library through P/Invoke, for
 * the first connected display whose vid/pid pair appears in the managed lookup table. GetInstance
 * hands out one shared instance. SetELP and ValidateElpCmd both search for a matching panel on
 * their first call and cache the result in static fields, so later calls skip enumeration. After
 * that they pick OnParms or OffParms and call the native entry. Every native call made through
 * this instance is serialized by one lock.
 */
using MIRIVO.Cross.Logging;
using MIRIVO.Sys.DisplayControl.Content;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MIRIVO.Sys.DisplayControl
{
    /// <summary>
    /// AMD external dll calling model.
    /// </summary>
    public class AmdElpModel : IElpModel
    {
        /// <summary>
        /// Guards each native call. GetVidPids takes this lock again while SetELP or ValidateElpCmd
        /// already holds it, which works because Monitor locks are reentrant on the same thread.
        /// </summary>
        private object _dllLock = new object();
        /// <summary>
        /// Three-state cache of the panel search: null means not yet searched, false means no
        /// connected panel matched, and true means thisPanel holds the match. Nothing resets it, so
        /// a panel connected after the first search is not picked up.
        /// </summary>
        private static bool? _panelInTheList = null;
        private static AmdElpModel _instance = null;

        private const string _dllPath = "MIRIVOSysAmdELPHelper.dll";

        /// <summary>
        /// Returns a status code, which _friendlySetElpMessage turns into log text; the parameter
        /// array is marshaled in and its element count is passed separately.
        /// </summary>
        [DllImport(_dllPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetElp(DisplayVidPid pidVid, AuxData[] auxDatas, int auxDataCount);

        /// <summary>
        /// The native array is marshaled back into displayPidVids, with its element count read from
        /// the length out parameter (SizeParamIndex 1); GetVidPids discards the uint return value.
        /// </summary>
        [DllImport(_dllPath, CallingConvention = CallingConvention.Cdecl)]
        static extern uint GetAllDisplayVidPid(
                                                [MarshalAs(
                                                            UnmanagedType.LPArray,
                                                            ArraySubType = UnmanagedType.Struct,
                                                            SizeParamIndex = 1)] out DisplayVidPid[] displayPidVids,
                                                out int length);

        /// <summary>
        /// Takes the same inputs as SetElp plus an out sum. The status code only goes to the log,
        /// while sum is what ValidateElpCmd(bool) returns.
        /// </summary>
        [DllImport(_dllPath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int ValidateElpCmd(DisplayVidPid pidVid, AuxData[] auxDatas, int auxDataCount, out int sum);

        /// <summary>
        /// Holds the pair found by the first successful search; it is only read while
        /// _panelInTheList is true.
        /// </summary>
        private static DisplayVidPid thisPanel;

        /// <summary>
        /// Shared by both native calls for logging; codes missing from the table are logged as
        /// unknown.
        /// </summary>
        private static Dictionary<int, string> _friendlySetElpMessage = new Dictionary<int, string>()
        {
            { 0, "no match pid vid" },
            { 1, "Sucecess wrote to TCON" },
            { 2, "ADL library not found" },
            { 3, "ADL2's API is missing" },
            { 4, "ADL2_Display_NativeAUXChannel_Access API is missing!" },
            { 5, "ADL initialzation error" },
            { 6, "Cannot get the number of adapters!" },
        };

        /// <summary>
        /// get AmdElpModel instance
        /// design pattern:singleton
        /// </summary>
        /// <returns>single AmdElpModel instance</returns>
        public static AmdElpModel GetInstance()
        {
            // Created on first call and reused for every later call.
            if (_instance == null)
            {
                _instance = new AmdElpModel();
            }
            return _instance;
        }

        /// <summary>
        /// check display panel vid pid signals present in the list or not
        /// - case passed: set ELP value
        /// - case failed: return exception numbers
        /// </summary>
        /// <param name="onOff">ON:1 OFF:0</param>
        /// <returns>return process result</returns>
        public int SetELP(bool onOff)
        {
            lock (_dllLock)
            {
                try
                {
                    int returnResult = 0;
                    // The search runs once. The flag is set to false before the loop, so a search
                    // that finds nothing is not repeated.
                    if (_panelInTheList == null)
                    {
                        // This one-element array is replaced by the out array from the native
                        // enumeration, and length is never read afterwards.
                        DisplayVidPid[] displayVidPids = new DisplayVidPid[1];
                        int length = 0;
                        GetVidPids(ref displayVidPids, ref length);
                        _panelInTheList = false;
                        if (displayVidPids != null)
                        {
                            foreach (var displayVidPid in displayVidPids)
                            {
                                // The first listed pair found in the lookup table wins; for
                                // example, if the second of three displays matches, the third is
                                // never checked.
                                if (DisplayControlConstants.ManagedElpParameters.UnmanagedElpLookUpTable.ContainsKey(displayVidPid))
                                {
                                    _panelInTheList = true;
                                    thisPanel = displayVidPid;
                                    break;
                                }
                            }
                        }
                    }
                    // When no panel matched, no native call is made and 0 is returned, which is
                    // the code the message table labels as no match.
                    if (_panelInTheList == true)
                    {
                        // auxData[] is a varibale contains on/off parameters
                        SysLoggingHelper.Log(
                            $"thisPanel.Pid = {thisPanel.Pid:X}h thisPanel.Vid = {thisPanel.Vid:X}h");
                        // true selects OnParms and false selects OffParms for the cached panel.
                        AuxData[] auxData = onOff ? DisplayControlConstants.ManagedElpParameters.UnmanagedElpLookUpTable[thisPanel].OnParms : DisplayControlConstants.ManagedElpParameters.UnmanagedElpLookUpTable[thisPanel].OffParms;

                        returnResult = SetElp(thisPanel, auxData, auxData.Length);

                        if (_friendlySetElpMessage.ContainsKey(returnResult))
                        {
                            SysLoggingHelper.Log($"Set ELP result = {_friendlySetElpMessage[returnResult]}");
                        }
                        else
                        {
                            SysLoggingHelper.Log($"Set ELP result unknown result = {returnResult}");
                        }
                    }

                    return returnResult;
                }
                catch (Exception e)
                {
                    // Any exception, including DllNotFoundException or EntryPointNotFoundException
                    // from the native binding, is logged and reported as 9, a code that is not in
                    // the message table.
                    SysLoggingHelper.Log($"Set ELP something went wrong {e}");
                    return 9;
                }
            }
        }

        /// <summary>
        /// Repeats SetELP's panel search and parameter choice but calls the native validation
        /// entry. It returns the computed sum rather than the status: 0 if no panel matched and 999
        /// on exception.
        /// </summary>
        public int ValidateElpCmd(bool onOff)
        {
            lock (_dllLock)
            {
                try
                {
                    int returnResult = 0;
                    int sum = 0;
                    if (_panelInTheList == null)
                    {
                        DisplayVidPid[] displayVidPids = new DisplayVidPid[1];
                        int length = 0;
                        GetVidPids(ref displayVidPids, ref length);
                        _panelInTheList = false;
                        if (displayVidPids != null)
                        {
                            foreach (var displayVidPid in displayVidPids)
                            {
                                if (DisplayControlConstants.ManagedElpParameters.UnmanagedElpLookUpTable.ContainsKey(displayVidPid))
                                {
                                    _panelInTheList = true;
                                    thisPanel = displayVidPid;
                                    break;
                                }
                            }
                        }
                    }

                    if (_panelInTheList == true)
                    {
                        // auxData[] is a varibale contains on/off parameters
                        SysLoggingHelper.Log(
                            $"thisPanel.Pid = {thisPanel.Pid:X}h thisPanel.Vid = {thisPanel.Vid:X}h");
                        AuxData[] auxData = onOff ? DisplayControlConstants.ManagedElpParameters.UnmanagedElpLookUpTable[thisPanel].OnParms : DisplayControlConstants.ManagedElpParameters.UnmanagedElpLookUpTable[thisPanel].OffParms;

                        // The extra out argument selects the extern overload rather than this
                        // method; sum stays 0 unless the native side writes it.
                        returnResult = ValidateElpCmd(thisPanel, auxData, auxData.Length, out sum);

                        if (_friendlySetElpMessage.ContainsKey(returnResult))
                        {
                            SysLoggingHelper.Log($"Set ELP result = {_friendlySetElpMessage[returnResult]}");
                        }
                        else
                        {
                            SysLoggingHelper.Log($"Set ELP result unknown result = {returnResult}");
                        }
                    }

                    return sum;
                }
                catch (Exception e)
                {
                    SysLoggingHelper.Log($"Set ELP something went wrong {e}");
                    return 999;
                }
            }
        }
        /// <summary>
        /// Overwrites the caller's array and count with the native enumeration under the lock. The
        /// returned array may be null, which is why callers check it.
        /// </summary>
        public void GetVidPids(ref DisplayVidPid[] displayVidPids, ref int length)
        {
            lock (_dllLock)
            {
                GetAllDisplayVidPid(out displayVidPids, out length);
            }
        }
        public int TestRawSampleCode()
        {
            return -1;
        }
    }
}
