// Stand-in for the service's library MIRIVO.Sys.CommonLib.DisplayStateHelper: the hook that reports
// when the display turns on or off. The service reports a change through ChangeState.
using System;

namespace MIRIVO.Sys.CommonLib.DisplayStateHelper
{
    public enum DisplayState
    {
        TargetOff,
        TargetOn
    }

    public static class DisplayStateHelper
    {
        private static bool _initialized;

        public static event EventHandler<DisplayState> DisplayStateChangedEvent;

        /// <summary>
        /// Sets up the hook; no change is reported before it.
        /// </summary>
        public static void Initial()
        {
            _initialized = true;
        }

        public static void ChangeState(DisplayState state)
        {
            if (_initialized)
            {
                DisplayStateChangedEvent?.Invoke(null, state);
            }
        }
    }
}
