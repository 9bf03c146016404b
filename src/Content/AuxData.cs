/*
 * Holds an address and a byte payload copied into unmanaged memory, recording the pointer with
 * FreeAuxDataHelper so all such buffers can be freed together.
 */
using System;
using System.Runtime.InteropServices;

namespace MIRIVO.Sys.DisplayControl.Content
{
    public struct AuxData
    {
        public uint Addr;
        public IntPtr Data;
        public uint DataLen;

        public AuxData(uint addr, byte[] data, uint dataLen)
        {
            Addr = addr;
            Data = Marshal.AllocHGlobal((int)dataLen);
            
            FreeAuxDataHelper.AddToRecord(Data);

            Marshal.Copy(data, 0, Data, data.Length);
            DataLen = dataLen;
        }
    }
}
