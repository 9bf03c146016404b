/*
 * Picks the display-control model for a detected video controller type, returning one of two
 * shared instances. It returns null for unknown or unlisted types, or when getting the instance
 * throws.
 */
using MIRIVO.Cross.Logging;
using MIRIVO.Sys.DisplayControl.Enums;
using System;

namespace MIRIVO.Sys.DisplayControl
{
    public static class ElpFactory
    {
        public static IElpModel GetInstance(VideoControllerType videoControllerType)
        {
            try
            {
                switch (videoControllerType)
                {
                    case VideoControllerType.Intel:
                        return IntelElpModel.GetInstance();
                    case VideoControllerType.AMD:
                        return AmdElpModel.GetInstance();
                    // Unknown falls through to default, so callers receive null and must check for
                    // it.
                    case VideoControllerType.Unknown:
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                SysLoggingHelper.Log($"SetELP(): {e}");
                return null;
            }
        } 
    }
}
