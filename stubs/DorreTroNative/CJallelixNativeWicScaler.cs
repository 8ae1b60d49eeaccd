// Stand-in for DorreTro's native half: the WIC image scaler object of the C++/CLI
// assembly. It is not rebuilt; this holds a native block for the scaler's life so that
// WicScaler owns and frees a real native resource. Live counts the blocks not yet freed.
using System;
using System.Runtime.InteropServices;

namespace DorreTro
{
    internal unsafe struct CJallelixNativeWicScaler
    {
        private int _size;

        internal static int Live;

        internal static CJallelixNativeWicScaler* Create()
        {
            var p = (CJallelixNativeWicScaler*)Marshal.AllocHGlobal(sizeof(CJallelixNativeWicScaler));
            p->_size = sizeof(CJallelixNativeWicScaler);
            Live++;
            return p;
        }
        internal static void Release(CJallelixNativeWicScaler* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
            Live--;
        }
    }
}
