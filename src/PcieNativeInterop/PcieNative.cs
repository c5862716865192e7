/*
 * Declares Cdecl P/Invoke entry points into the same native library for single-device dword
 * register and DMA access. They mirror the multi-card calls but take no device count argument.
 */
namespace PcieNativeInterop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal class PcieNative
    {
        /// <summary>
        /// Both overloads bind the same PCIE_Uninit export. The signature chosen decides which
        /// arguments are pushed onto the Cdecl stack.
        /// </summary>
        [DllImport("PCIES.dll", EntryPoint="PCIE_Uninit", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int PCIE_Uninit(uint p0, uint* p1, uint* p2, uint* p3, uint* p4);
        [DllImport("PCIES.dll", EntryPoint="PCIE_Uninit", CallingConvention=CallingConvention.Cdecl)]
        public static extern int PCIE_Uninit();
        [DllImport("PCIES.dll", EntryPoint="PCIE_RegisterWrite_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int PCIE_RegisterWrite_DWord(uint* p0, uint* p1, uint* p2, uint** p3);
        [DllImport("PCIES.dll", EntryPoint="PCIE_RegisterRead_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int PCIE_RegisterRead_DWord(uint* p0, uint* p1, uint* p2, uint** p3);
        /// <summary>
        /// Unlike the register calls, the DMA offset is passed as a pointer to a 64-bit value,
        /// while counts and data pointers stay 32-bit dwords.
        /// </summary>
        [DllImport("PCIES.dll", EntryPoint="PCIE_DMAWrite_Master_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int PCIE_DMAWrite_Master_DWord(uint* p0, ulong* p1, uint* p2, uint** p3);
        [DllImport("PCIES.dll", EntryPoint="PCIE_DMARead_Master_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int PCIE_DMARead_Master_DWord(uint* p0, ulong* p1, uint* p2, uint** p3);
    }
}
