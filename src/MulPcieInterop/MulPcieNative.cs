namespace MulPcieInterop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal class MulPcieNative
    {
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_Init", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_Init(uint p0, uint* p1, uint* p2, uint* p3);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_Init_AllCard", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_Init_AllCard(uint* p0, uint* p1, uint* p2);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_Uninit", CallingConvention=CallingConvention.Cdecl)]
        public static extern int MulPCIE_Uninit();
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_RegisterWrite_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_RegisterWrite_DWord(uint* p0, uint p1, uint* p2, uint* p3, uint** p4);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_RegisterRead_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_RegisterRead_DWord(uint* p0, uint p1, uint* p2, uint* p3, uint** p4);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMAWrite_Master_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMAWrite_Master_DWord(uint* p0, uint p1, ulong* p2, uint* p3, uint** p4);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMARead_Master_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMARead_Master_DWord(uint* p0, uint p1, ulong* p2, uint* p3, uint** p4);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMAWrite_Master_DWord_WIN32", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMAWrite_Master_DWord_WIN32(uint* p0, uint p1, uint* p2, uint* p3, uint* p4, uint** p5);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMARead_Master_DWord_WIN32", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMARead_Master_DWord_WIN32(uint* p0, uint p1, uint* p2, uint* p3, uint* p4, uint** p5);
    }
}
