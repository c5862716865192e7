/*
 * Wraps the native PCIe library so managed code can find cards, read and write 32-bit registers,
 * run DMA master transfers and close the library. Each method pins managed arrays or copies values
 * into unmanaged buffers, builds a table with one data pointer per device, and makes a single
 * native call that covers every device. A nonzero return code is looked up in
 * PcieErrorCodes.ErrorMessages, falling back to key -255, and logged as a warning. The UInt32
 * overloads copy Lists through unmanaged buffers, while the Int32 overloads pin the caller's inner
 * arrays in place. SITEException is rethrown and any other exception is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ErrorLogging;
using MulPcieInterop;
using PcieErrorMessages;

namespace Teldetra.CardDriver
{
    /// <summary>
    /// PCIE 板卡驱动管理器
    /// </summary>
    public class CardDriver2
    {
        // ---------------------------脱机开关-----------------------------
        /// <summary>
        /// 脱机工作开关
        /// </summary>
        public static bool OFFLINE = false;
        #region 本层方法

        /// <summary>
        /// 初始化将PCIE连接至设备
        /// </summary>
        /// <param name="cardIDCode">卡ID标识码</param>
        /// <param name="busIDArray">发现设备BUSID输出数组</param>
        /// <param name="handleArray">发现设备Hanle输出数组</param>
        /// <param name="cardCount">发现设备数量</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void Initial(UInt32 cardIDCode, ref UInt32[] busIDArray, ref UInt32[] handleArray, ref UInt32 cardCount)
        {
            // Pins both output arrays so the native call can write bus IDs and handles straight
            // into them. They stay pinned until the finally block, so their addresses stay valid
            // for the whole call.
            GCHandle pinBusIDArray = GCHandle.Alloc(busIDArray, GCHandleType.Pinned);
            GCHandle pinHandleIDArray = GCHandle.Alloc(handleArray, GCHandleType.Pinned);

            // The address of a ref parameter cannot be taken without fixing it, so the count is
            // copied into a stack local that starts with the caller's value. The result is written
            // back only after the native call succeeds.
            uint tempCardCount = cardCount;

            // Starts nonzero so the variable never reads as success before the native call has
            // assigned it.
            int iRelt = -1;
            try
            {
                // One native call gets cardIDCode, the two pinned array addresses and the local
                // count's address. A return of 0 is the only value treated as success.
                iRelt = MulPcieNative.MulPCIE_Init(cardIDCode, (uint*)pinBusIDArray.AddrOfPinnedObject().ToPointer(), (uint*)pinHandleIDArray.AddrOfPinnedObject().ToPointer(), &tempCardCount);
                if (iRelt != 0)
                {
                    // Any return code without an entry in the message table becomes -255, so the
                    // lookup below uses either the native code or that single fallback key.
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // The card ID is logged as eight upper-case hex digits. For example, 0x1A2B is
                    // logged as "00001A2B".
                    Logger.Warn(string.Format("{0:X8}", cardIDCode), PcieErrorCodes.ErrorMessages[iRelt]);
                    // On failure the method returns without touching cardCount, so the caller
                    // keeps its original count. The arrays may still hold whatever the native call
                    // wrote before it failed.
                    return;
                }
                // Reached only when the native return is 0. This is the only place the caller's
                // count changes.
                cardCount = tempCardCount;
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                // SITEException goes to the caller unchanged. The finally block still unpins both
                // arrays before it leaves.
                throw;
            }
            catch (Exception err)
            {
                // Any other exception is only logged, so the caller gets no error signal and
                // cardCount keeps its prior value.
                Logger.LogExceptionStack(err);
            }
            finally
            {
                // Unpinning runs on success, on the early return and on an exception alike.
                pinBusIDArray.Free();
                pinHandleIDArray.Free();
            }
        }

        /// <summary>
        /// 初始化将PCIE连接至设备
        /// </summary>
        /// <param name="cardIDCode">卡ID标识码</param>
        /// <param name="busIDArray">发现设备BUSID输出数组</param>
        /// <param name="handleArray">发现设备Hanle输出数组</param>
        /// <param name="cardCount">发现设备数量</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void Initial(Int32 cardIDCode, ref Int32[] busIDArray, ref Int32[] handleArray, ref Int32 cardCount)
        {
            // Pinned in the same way as the UInt32 overload. Int32 elements are also 4 bytes, so
            // the pinned addresses are passed as uint* and the native side sees the same bit
            // patterns.
            GCHandle pinBusIDArray = GCHandle.Alloc(busIDArray, GCHandleType.Pinned);
            GCHandle pinHandleIDArray = GCHandle.Alloc(handleArray, GCHandleType.Pinned);

            // The count is held in an int local, for the same reason as in the UInt32 overload.
            int tempCardCount = cardCount;

            int iRelt = -1;
            try
            {
                // The card ID is reinterpreted as uint, so -1 arrives as 0xFFFFFFFF. The int
                // local's address is cast to uint*, so the native count lands in it unchanged.
                iRelt = MulPcieNative.MulPCIE_Init((uint)cardIDCode, (uint*)pinBusIDArray.AddrOfPinnedObject().ToPointer(), (uint*)pinHandleIDArray.AddrOfPinnedObject().ToPointer(), (uint*)(&tempCardCount));
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // Unlike the UInt32 overload, this one logs the card ID in signed decimal.
                    Logger.Warn(cardIDCode.ToString(), PcieErrorCodes.ErrorMessages[iRelt]);
                    return;
                }
                // Written back only after a zero return. A native count above int.MaxValue would
                // read back here as a negative number.
                cardCount = tempCardCount;
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinBusIDArray.Free();
                pinHandleIDArray.Free();
            }
        }

        /// <summary>
        /// 初始化将PCIE连接至设备
        /// </summary>
        /// <param name="busIDArray">发现设备BUSID输出数组</param>
        /// <param name="handleArray">发现设备Hanle输出数组</param>
        /// <param name="cardCount">发现设备数量</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void Initial(ref UInt32[] busIDArray, ref UInt32[] handleArray, ref UInt32 cardCount)
        {
            // This overload takes no card ID. It calls the all-card initialisation but pins, logs
            // and frees exactly as the ID-based versions do.
            GCHandle pinBusIDArray = GCHandle.Alloc(busIDArray, GCHandleType.Pinned);
            GCHandle pinHandleIDArray = GCHandle.Alloc(handleArray, GCHandleType.Pinned);

            uint tempCardCount = cardCount;

            int iRelt = -1;
            try
            {
                // Only the array addresses and the count's address are passed. No array capacity
                // is checked on this side.
                iRelt = MulPcieNative.MulPCIE_Init_AllCard((uint*)pinBusIDArray.AddrOfPinnedObject().ToPointer(), (uint*)pinHandleIDArray.AddrOfPinnedObject().ToPointer(), &tempCardCount);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // There is no card ID to report, so a fixed label fills the first log
                    // argument.
                    Logger.Warn("DPS8,IO32,ACQ4 ect.", PcieErrorCodes.ErrorMessages[iRelt]);
                    return;
                }
                // Same rule as the other overloads: the count is updated only on success.
                cardCount = tempCardCount;
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinBusIDArray.Free();
                pinHandleIDArray.Free();
            }
        }

        /// <summary>
        /// 初始化将PCIE连接至设备
        /// </summary>
        /// <param name="busIDArray">发现设备BUSID输出数组</param>
        /// <param name="handleArray">发现设备Hanle输出数组</param>
        /// <param name="cardCount">发现设备数量</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void Initial(ref Int32[] busIDArray, ref Int32[] handleArray, ref Int32 cardCount)
        {
            // Int32 form of the all-card scan. The signed arrays and count are reinterpreted as
            // uint just as in the Int32 ID-based overload.
            GCHandle pinBusIDArray = GCHandle.Alloc(busIDArray, GCHandleType.Pinned);
            GCHandle pinHandleIDArray = GCHandle.Alloc(handleArray, GCHandleType.Pinned);

            int tempCardCount = cardCount;

            int iRelt = -1;
            try
            {
                // The int count local is passed through a uint* cast, so its bits are kept without
                // conversion.
                iRelt = MulPcieNative.MulPCIE_Init_AllCard((uint*)pinBusIDArray.AddrOfPinnedObject().ToPointer(), (uint*)pinHandleIDArray.AddrOfPinnedObject().ToPointer(), (uint*)(&tempCardCount));
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    Logger.Warn("DPS8,IO32,ACQ4 ect.", PcieErrorCodes.ErrorMessages[iRelt]);
                    return;
                }
                cardCount = tempCardCount;
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinBusIDArray.Free();
                pinHandleIDArray.Free();
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备的基地址进行的写操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="registerValues">将要写下去的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void RegisterWrite(UInt32[] deviceIndexArray, UInt32 deviceCount, UInt32[] offset, UInt32[] intSize, List<List<UInt32>> registerValues)
        {
            // Zero devices returns before anything is allocated or pinned. Nothing needs freeing
            // and no native call is made.
            if (deviceCount == 0)
            {
                return;
            }

            // The table holds one UInt32* per device. On a 64-bit process with deviceCount 4, that
            // is 8 × 4 = 32 bytes of unmanaged memory.
            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * (int)deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();
            // AllocHGlobal does not zero memory, so the slots are set to null first. The finally
            // block frees every slot, and FreeHGlobal ignores a zero pointer, so slots not filled
            // before an exception cause no problem.
            new Span<IntPtr>(pdataArray, (int)deviceCount).Clear();

            // deviceIndexArray, offset and intSize are parallel arrays read by the same device
            // position i. Each needs at least deviceCount entries.
            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            try
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    // ToArray copies the inner list, so later changes to registerValues do not
                    // affect the data sent. A missing inner list throws here; the exception is
                    // logged below and no native call is made.
                    uint[] buffers = registerValues[i].ToArray();
                    IntPtr pBuffers = Marshal.UnsafeAddrOfPinnedArrayElement(buffers, 0);
                    // The values are copied into a byte array of four bytes per value. For
                    // example, 5 values give 20 bytes.
                    byte[] data = new byte[buffers.Length * 4];
                    Marshal.Copy(pBuffers, data, 0, data.Length);
                    // The device's unmanaged buffer is sized from intSize[i], not from the list
                    // length, so intSize decides how many DWords are sent.
                    IntPtr uiBuffers = Marshal.AllocHGlobal(4 * ((int)intSize[i]));
                    // Math.Min keeps the copy inside that buffer. With intSize[i] = 3 and 5
                    // values, only 12 bytes (the first 3 values) are copied. With only 2 values, 8
                    // bytes are copied and the third DWord keeps whatever the allocation held.
                    Marshal.Copy(data, 0, uiBuffers, Math.Min(data.Length, 4 * (int)intSize[i]));
                    // The pointer is stored right after allocation, so the finally loop can free
                    // this buffer even if a later device throws.
                    pdataArray[i] = (UInt32*)uiBuffers.ToPointer();
                }
                // One native call writes every device's buffer at its byte offset. The deviceCount
                // value is passed through unchanged.
                int iRelt = MulPcieNative.MulPCIE_RegisterWrite_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), deviceCount, (uint*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // The warning lists every device index joined by commas; for example, indices
                    // 0 and 2 log "0,2". It is tagged as a register write, and the method still
                    // returns normally.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "register", "write", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                // Rethrown to the caller after the finally block has released every pin and
                // buffer.
                throw;
            }
            catch (Exception err)
            {
                // Logged and swallowed, so the caller cannot tell a failed write from a successful
                // one.
                Logger.LogExceptionStack(err);
            }
            finally
            {
                // The three parallel arrays are unpinned first. The per-device buffers are
                // independent copies, so this order is free.
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();

                // Walks all deviceCount slots. Unfilled slots are still zero from the clear, so
                // this works whether or not the fill loop finished.
                for (int i = 0; i < deviceCount; i++)
                {
                    Marshal.FreeHGlobal((IntPtr)pdataArray[i]);
                }
                // The table is freed last, after the buffers it points to have been freed through
                // it.
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备的基地址进行的写操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="registerValues">将要写下去的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void RegisterWrite(Int32[] deviceIndexArray, Int32 deviceCount, Int32[] offset, Int32[] intSize, Int32[][] registerValues)
        {
            if (deviceCount == 0)
            {
                return;
            }

            // This table is not cleared because its entries are never freed. They point into
            // pinned managed arrays, and only the GCHandles are released.
            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);
            // Holds one handle per device. A default GCHandle reports IsAllocated as false, so the
            // finally loop can tell which inner arrays were actually pinned.
            GCHandle[] gchandle = new GCHandle[deviceCount];

            try
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    // The caller's inner array is pinned and passed directly, without a copy. Only
                    // its address reaches the native call, so it should hold at least intSize[i]
                    // values.
                    gchandle[i] = GCHandle.Alloc(registerValues[i], GCHandleType.Pinned);
                    pdataArray[i] = (UInt32*)gchandle[i].AddrOfPinnedObject().ToPointer();
                }
                // The int count is cast to uint for the native signature. The Int32 arrays travel
                // as uint* with unchanged bits.
                int iRelt = MulPcieNative.MulPCIE_RegisterWrite_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), (uint)deviceCount, (uint*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // Logged in the same format as the UInt32 overload.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "register", "write", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();

                for (int i = 0; i < deviceCount; i++)
                {
                    // Handles the loop never reached are still unallocated, so only arrays that
                    // were actually pinned are freed.
                    if (gchandle[i].IsAllocated)
                    {
                        gchandle[i].Free();
                    }
                }
                // Only the table itself was allocated with AllocHGlobal in this overload.
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备的基地址进行的读操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="registerValues">返回值，读取到的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void RegisterRead(UInt32[] deviceIndexArray, UInt32 deviceCount, UInt32[] offset, UInt32[] intSize, ref List<List<UInt32>> registerValues)
        {
            // An empty request returns early, so registerValues is left exactly as the caller
            // passed it.
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * (int)deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();
            // Cleared for the same reason as in RegisterWrite: the finally loop frees every slot,
            // including ones never allocated.
            new Span<IntPtr>(pdataArray, (int)deviceCount).Clear();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);
            try
            {

                for (int i = 0; i < deviceCount; i++)
                {
                    // Each device gets an uninitialised buffer of intSize[i] DWords; intSize[i] =
                    // 4 gives 16 bytes. Its contents are read only after a successful native call.
                    IntPtr uiBuffers = Marshal.AllocHGlobal(4 * ((int)intSize[i]));
                    UInt32* buffer = (UInt32*)uiBuffers.ToPointer();
                    pdataArray[i] = buffer;
                }

                // A single native call fills every device's buffer with the DWords read at that
                // device's offset.
                int iRelt = MulPcieNative.MulPCIE_RegisterRead_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), deviceCount, (uint*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt == 0)
                {
                    // Results are copied out only on success. On failure, registerValues keeps its
                    // earlier contents.
                    for (int i = 0; i < deviceCount; i++)
                    {
                        // A new list per device replaces the caller's entry rather than being
                        // appended to it. registerValues must already contain at least deviceCount
                        // entries, because the List indexer setter cannot add new ones.
                        List<uint> result = new List<uint>();
                        // Exactly intSize[i] values are taken. For example, intSize[i] = 2 gives a
                        // list holding pdataArray[i][0] and pdataArray[i][1].
                        for (uint j = 0; j < intSize[i]; j++)
                        {
                            result.Add(pdataArray[i][j]);
                        }
                        registerValues[i] = result;
                    }
                }
                else
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // The warning is tagged as a register read and lists the device indices. The
                    // caller's lists are untouched.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "register", "read", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();
                // Freed only after the values have been copied into managed lists, so the returned
                // lists do not depend on this memory.
                for (int i = 0; i < deviceCount; i++)
                {
                    Marshal.FreeHGlobal((IntPtr)pdataArray[i]);
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备的基地址进行的读操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="registerValues">返回值，读取到的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void RegisterRead(Int32[] deviceIndexArray, Int32 deviceCount, Int32[] offset, Int32[] intSize, ref Int32[][] registerValues)
        {
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            // One handle per device, defaulting to unallocated, so cleanup frees only what was
            // pinned.
            GCHandle[] gchandle = new GCHandle[deviceCount];
            try
            {

                for (int i = 0; i < deviceCount; i++)
                {
                    // The caller's inner arrays are pinned as destination buffers. The native read
                    // writes straight into registerValues[i], and nothing is copied back
                    // afterwards. Each array should hold at least intSize[i] values.
                    gchandle[i] = GCHandle.Alloc(registerValues[i], GCHandleType.Pinned);
                    pdataArray[i] = (UInt32*)gchandle[i].AddrOfPinnedObject().ToPointer();
                }

                // Results arrive through the pinned inner arrays, not by reassigning
                // registerValues. The outer array reference is left unchanged.
                int iRelt = MulPcieNative.MulPCIE_RegisterRead_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), (uint)deviceCount, (uint*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // After a failed read, the inner arrays are not reset by this method.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "register", "read", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();

                // Unpinning ends the native side's access; the data already read stays in the
                // caller's arrays.
                for (int i = 0; i < deviceCount; i++)
                {
                    if (gchandle[i].IsAllocated)
                    {
                        gchandle[i].Free();
                    }
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备请求直接存储访问的写操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="DMAValues">将要写下去的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void DMAWrite(UInt32[] deviceIndexArray, UInt32 deviceCount, UInt64[] offset, UInt32[] intSize, List<List<uint>> DMAValues)
        {
            // Zero devices skips the native DMA call and every allocation.
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * (int)deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();
            // Nulled so the finally loop can free every slot safely, as in RegisterWrite.
            new Span<IntPtr>(pdataArray, (int)deviceCount).Clear();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            // offset is UInt64 and is passed as ulong*, so each device gets a full 64-bit byte
            // offset, for example 0x1_0000_0000.
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            try
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    // List<uint>转指针,先转数组然后固定类型转化
                    uint[] buffers = DMAValues[i].ToArray();
                    IntPtr pBuffers = Marshal.UnsafeAddrOfPinnedArrayElement(buffers, 0);
                    byte[] data = new byte[buffers.Length * 4];
                    Marshal.Copy(pBuffers, data, 0, data.Length);
                    // The buffer size comes from intSize[i], as in RegisterWrite, so the list
                    // length does not set the transfer length.
                    IntPtr uiBuffers = Marshal.AllocHGlobal(4 * ((int)intSize[i]));
                    // Math.Min truncates longer lists to intSize[i] values. Shorter lists leave
                    // the tail of the buffer uninitialised.
                    Marshal.Copy(data, 0, uiBuffers, Math.Min(data.Length, 4 * (int)intSize[i]));
                    pdataArray[i] = (UInt32*)uiBuffers.ToPointer();
                }

                // One DMA master write call covers all devices, each with its own buffer, offset
                // and DWord count.
                int iRelt = MulPcieNative.MulPCIE_DMAWrite_Master_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), deviceCount, (ulong*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // Tagged as a DMA write in the log. The method returns normally.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "DMA", "write", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err )
            {
                // Rethrown after the finally block has freed the unmanaged buffers.
                throw ;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();
                for (int i = 0; i < deviceCount; i++)
                {
                    // Null slots left by an interrupted fill loop are ignored by FreeHGlobal.
                    Marshal.FreeHGlobal((IntPtr)pdataArray[i]);
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备请求直接存储访问的写操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="DMAValues">将要写下去的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void DMAWrite(Int32[] deviceIndexArray, Int32 deviceCount, Int64[] offset, Int32[] intSize, Int32[][] DMAValues)
        {
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            // Int64 offsets are passed as ulong*, so a negative value reaches the native side as
            // its unsigned bit pattern; -1 becomes 0xFFFFFFFFFFFFFFFF.
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            GCHandle[] gchandle = new GCHandle[deviceCount];

            try
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    // The caller's inner arrays are pinned as source buffers with no copy. Each
                    // should hold at least intSize[i] values.
                    gchandle[i] = GCHandle.Alloc(DMAValues[i], GCHandleType.Pinned);
                    pdataArray[i] = (UInt32*)gchandle[i].AddrOfPinnedObject().ToPointer();
                }

                // Same native entry point as the UInt32 overload; only the buffer source differs.
                int iRelt = MulPcieNative.MulPCIE_DMAWrite_Master_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), (uint)deviceCount, (ulong*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "DMA", "write", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();
                for (int i = 0; i < deviceCount; i++)
                {
                    // Frees only the handles that were pinned before any exception.
                    if (gchandle[i].IsAllocated)
                    {
                        gchandle[i].Free();
                    }
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备请求直接存储访问的写操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offsetLow">偏移量，按字节对齐的低32位</param>
        /// <param name="offsetHigh">偏移量，按字节对齐的高32位</param>
        /// <param name="intSize">写期望大小，以4字节表示一个整型数</param>
        /// <param name="DMAValues">将要写下去的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void DMAWrite(Int32[] deviceIndexArray, Int32 deviceCount, Int32[] offsetLow, Int32[] offsetHigh, Int32[] intSize, Int32[][] DMAValues)
        {
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            // The offset travels as two separate Int32 arrays, low and high. Both are pinned and
            // passed as uint*.
            GCHandle pinOffsetLow = GCHandle.Alloc(offsetLow, GCHandleType.Pinned);
            GCHandle pinOffsetHigh = GCHandle.Alloc(offsetHigh, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            GCHandle[] gchandle = new GCHandle[deviceCount];

            try
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    gchandle[i] = GCHandle.Alloc(DMAValues[i], GCHandleType.Pinned);
                    pdataArray[i] = (UInt32*)gchandle[i].AddrOfPinnedObject().ToPointer();
                }

                // This native entry point takes the two offset halves as separate pointers.
                // Otherwise the call matches the Int64 overload.
                int iRelt = MulPcieNative.MulPCIE_DMAWrite_Master_DWord_WIN32((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), (uint)deviceCount, (uint*)pinOffsetLow.AddrOfPinnedObject().ToPointer(), (uint*)pinOffsetHigh.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // The log format is the same as the other DMA writes.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "DMA", "write", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                // All four parameter pins are released, including both offset halves.
                pinOffsetLow.Free();
                pinOffsetHigh.Free();
                pinIntSize.Free();
                for (int i = 0; i < deviceCount; i++)
                {
                    if (gchandle[i].IsAllocated)
                    {
                        gchandle[i].Free();
                    }
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }


        /// <summary>
        /// 寄存器操作补充，对设备请求直接存储访问的读操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="DMAValues">返回值，读取到的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void DMARead(UInt32[] deviceIndexArray, UInt32 deviceCount, UInt64[] offset, UInt32[] intSize, ref List<List<UInt32>> DMAValues)
        {
            // An empty request leaves DMAValues untouched.
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * (int)deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();
            // Cleared so the finally loop can free every slot, filled or not.
            new Span<IntPtr>(pdataArray, (int)deviceCount).Clear();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            try
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    // An uninitialised buffer of intSize[i] DWords, read only after success.
                    IntPtr uiBuffers = Marshal.AllocHGlobal(4 * ((int)intSize[i]));
                    UInt32* buffer = (UInt32*)uiBuffers.ToPointer();
                    pdataArray[i] = buffer;
                }

                // One DMA master read call fills every device's buffer at its 64-bit offset.
                int iRelt = MulPcieNative.MulPCIE_DMARead_Master_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), deviceCount, (ulong*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt == 0)
                {
                    // 记录返回值
                    for (int i = 0; i < deviceCount; i++)
                    {
                        // Each device gets a new list of exactly intSize[i] values, which replaces
                        // DMAValues[i]. The outer list must already have deviceCount entries.
                        List<uint> result = new List<uint>();
                        for (uint j = 0; j < intSize[i]; j++)
                        {
                            result.Add(pdataArray[i][j]);
                        }
                        DMAValues[i] = result;
                    }
                }
                else
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // On failure DMAValues is not changed. The warning is tagged as a DMA read.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "DMA", "read", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err )
            {
                throw ;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();
                // Buffers are freed only after their values have been copied into managed lists.
                for (int i = 0; i < deviceCount; i++)
                {
                    Marshal.FreeHGlobal((IntPtr)pdataArray[i]);
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备请求直接存储访问的读操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offset">偏移量，按字节对齐</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="DMAValues">返回值，读取到的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void DMARead(Int32[] deviceIndexArray, Int32 deviceCount, Int64[] offset, Int32[] intSize, ref Int32[][] DMAValues)
        {
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            GCHandle pinOffset = GCHandle.Alloc(offset, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            // Unallocated by default, so only arrays that were actually pinned get freed.
            GCHandle[] gchandle = new GCHandle[deviceCount];

            try
            {

                for (int i = 0; i < deviceCount; i++)
                {

                    // Pins the caller's inner array as the DMA destination. Data lands in
                    // DMAValues[i] directly, so it should hold at least intSize[i] values.
                    gchandle[i] = GCHandle.Alloc(DMAValues[i], GCHandleType.Pinned);
                    pdataArray[i] = (UInt32*)gchandle[i].AddrOfPinnedObject().ToPointer();

                }

                // Int64 offsets are passed as ulong* with unchanged bits.
                int iRelt = MulPcieNative.MulPCIE_DMARead_Master_DWord((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), (uint)deviceCount, (ulong*)pinOffset.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // After a failure, the inner arrays are not cleared by this method.
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "DMA", "read", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffset.Free();
                pinIntSize.Free();
                for (int i = 0; i < deviceCount; i++)
                {
                    if (gchandle[i].IsAllocated)
                    {
                        gchandle[i].Free();
                    }
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 寄存器操作补充，对设备请求直接存储访问的读操作一层接口。
        /// </summary>
        /// <param name="deviceIndexArray">设备句柄索引数组</param>
        /// <param name="deviceCount">设备个数</param>
        /// <param name="offsetLow">偏移量，按字节对齐的低32位</param>
        /// <param name="offsetHigh">偏移量，按字节对齐的高32位</param>
        /// <param name="intSize">读取或写期望大小，以4字节表示一个整型数</param>
        /// <param name="DMAValues">返回值，读取到的值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void DMARead(Int32[] deviceIndexArray, Int32 deviceCount, Int32[] offsetLow, Int32[] offsetHigh, Int32[] intSize, ref Int32[][] DMAValues)
        {
            if (deviceCount == 0)
            {
                return;
            }

            IntPtr pDataArray = Marshal.AllocHGlobal(sizeof(UInt32*) * deviceCount);
            UInt32** pdataArray = (UInt32**)pDataArray.ToPointer();

            GCHandle pinDeviceIndexArray = GCHandle.Alloc(deviceIndexArray, GCHandleType.Pinned);
            // Offset halves are pinned separately and passed as two uint* arrays.
            GCHandle pinOffsetLow = GCHandle.Alloc(offsetLow, GCHandleType.Pinned);
            GCHandle pinOffsetHigh = GCHandle.Alloc(offsetHigh, GCHandleType.Pinned);
            GCHandle pinIntSize = GCHandle.Alloc(intSize, GCHandleType.Pinned);

            GCHandle[] gchandle = new GCHandle[deviceCount];

            try
            {

                for (int i = 0; i < deviceCount; i++)
                {
                    // As in the other Int32 reads, the pinned inner arrays receive the data
                    // directly.
                    gchandle[i] = GCHandle.Alloc(DMAValues[i], GCHandleType.Pinned);
                    pdataArray[i] = (UInt32*)gchandle[i].AddrOfPinnedObject().ToPointer();
                }


                // Split-offset DMA read that covers all devices in one call.
                int iRelt = MulPcieNative.MulPCIE_DMARead_Master_DWord_WIN32((uint*)pinDeviceIndexArray.AddrOfPinnedObject().ToPointer(), (uint)deviceCount, (uint*)pinOffsetLow.AddrOfPinnedObject().ToPointer(), (uint*)pinOffsetHigh.AddrOfPinnedObject().ToPointer(), (uint*)pinIntSize.AddrOfPinnedObject().ToPointer(), pdataArray);
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    Logger.WarnDetailed(string.Join(",", deviceIndexArray), "DMA", "read", PcieErrorCodes.ErrorMessages[iRelt]);
                }
            }
            catch (ErrorHandler.Models.SITEException err)
            {
                throw;
            }
            catch (Exception err)
            {
                Logger.LogExceptionStack(err);
            }
            finally
            {
                pinDeviceIndexArray.Free();
                pinOffsetLow.Free();
                pinOffsetHigh.Free();
                pinIntSize.Free();
                // Cleanup mirrors the split-offset DMAWrite: four parameter pins, then the
                // per-device handles, then the table.
                for (int i = 0; i < deviceCount; i++)
                {
                    if (gchandle[i].IsAllocated)
                    {
                        gchandle[i].Free();
                    }
                }
                Marshal.FreeHGlobal((IntPtr)pdataArray);
            }
        }

        /// <summary>
        /// 关闭PCIE连接
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Close()
        {
            try
            {
                // The native uninit takes no card or handle arguments. Nothing is pinned or
                // allocated, so there is no finally block.
                int iRelt = MulPcieNative.MulPCIE_Uninit();
                if (iRelt != 0)
                {
                    if (!PcieErrorCodes.ErrorMessages.ContainsKey(iRelt))
                    {
                        iRelt = -255;
                    }
                    // With no device list or target to report, the first two log fields are empty
                    // strings and only the operation "close" is named.
                    Logger.WarnDetailed("", "", "close", PcieErrorCodes.ErrorMessages[iRelt]);
                }
                return;
            }
            catch (ErrorHandler.Models.SITEException err )
            {
                // SITEException still reaches the caller.
                throw ;
            }
            catch (Exception err)
            {
                // Other exceptions are logged and swallowed, so Close returns normally even when
                // uninit throws.
                Logger.LogExceptionStack(err);
            }
        }

        #endregion
    }
}
