/*
 * Keeps a static list of unmanaged buffers that AuxData allocates, so they can all be freed in one
 * call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MIRIVO.Sys.DisplayControl.Content
{
    public static class FreeAuxDataHelper
    {
        private static List<IntPtr> AuxDataPtrRecord = new List<IntPtr>();
       
        public static void AddToRecord(IntPtr record) 
        { 
            FreeAuxDataHelper.AuxDataPtrRecord.Add(record);
        }

        /// <summary>
        /// Frees each recorded non-zero pointer and empties the list; any AuxData built earlier
        /// then holds a freed Data pointer and must not be used.
        /// </summary>
        public static void FreeAuxDataPtr()
        {
            foreach (var ptr in FreeAuxDataHelper.AuxDataPtrRecord)
            {
                if(ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

            FreeAuxDataHelper.AuxDataPtrRecord.Clear();
        }
    }
}
