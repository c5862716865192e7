/*
 * Declares Cdecl P/Invoke entry points into a native PCIe library that act on several cards in one
 * call. They cover initialization, which reports bus IDs, handles and a card count, along with
 * teardown and dword register and DMA transfers. Callers pass raw pointers to arrays, so each
 * buffer must stay pinned or stack-allocated for the whole call.
 */
namespace MulPcieInterop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal class MulPcieNative
    {
        /// <summary>
        /// The native side writes the bus ID and handle arrays and stores the number of cards found
        /// through cardCount, so both arrays need room for as many entries as it may report.
        /// </summary>
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_Init", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_Init(uint cardIDCode, uint* busIDArray, uint* handleArray, uint* cardCount);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_Init_AllCard", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_Init_AllCard(uint* busIDArray, uint* handleArray, uint* cardCount);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_Uninit", CallingConvention=CallingConvention.Cdecl)]
        public static extern int MulPCIE_Uninit();
        /// <summary>
        /// Per-card arguments are parallel arrays of deviceCount entries. Each card gets an offset,
        /// a dword count and a pointer to its own value buffer, which is why registerValues is a
        /// uint**.
        /// </summary>
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_RegisterWrite_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_RegisterWrite_DWord(uint* deviceIndexArray, uint deviceCount, uint* offset, uint* intSize, uint** registerValues);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_RegisterRead_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_RegisterRead_DWord(uint* deviceIndexArray, uint deviceCount, uint* offset, uint* intSize, uint** registerValues);
        /// <summary>
        /// DMA offsets here are 64-bit per card. The _WIN32 variants below take the same offset
        /// split into separate low and high 32-bit arrays.
        /// </summary>
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMAWrite_Master_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMAWrite_Master_DWord(uint* deviceIndexArray, uint deviceCount, ulong* offset, uint* intSize, uint** DMAValues);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMARead_Master_DWord", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMARead_Master_DWord(uint* deviceIndexArray, uint deviceCount, ulong* offset, uint* intSize, uint** DMAValues);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMAWrite_Master_DWord_WIN32", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMAWrite_Master_DWord_WIN32(uint* deviceIndexArray, uint deviceCount, uint* offsetLow, uint* offsetHigh, uint* intSize, uint** DMAValues);
        [DllImport("PCIES.dll", EntryPoint="MulPCIE_DMARead_Master_DWord_WIN32", CallingConvention=CallingConvention.Cdecl)]
        public static extern unsafe int MulPCIE_DMARead_Master_DWord_WIN32(uint* deviceIndexArray, uint deviceCount, uint* offsetLow, uint* offsetHigh, uint* intSize, uint** DMAValues);
    }
}
