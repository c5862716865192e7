/*
 * Exercises the CardDriver2 static API end to end: opening cards, register and DMA writes and
 * reads in their int, uint and list forms, closing, and how bad input is reported. Most tests open
 * both cards through OpenAll, write through one form and read back through another, so a mismatch
 * between forms shows up as unequal values. Console output is captured with Capture.Run to check
 * the text the driver and logger write. Input errors surface as SITEException, while driver
 * failures only appear as warnings on standard error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorHandler.Models;
using PcieRegisterDemo;
using Teldetra.CardDriver;
using Xunit;

namespace DemoApp.Tests
{
    /// <summary>
    /// CardDriver2 on the PCIES.dll stand-in, with the cards 0x10000101 and 0x10000202 in the tester (test.runsettings).
    /// </summary>
    public class CardDriver2Tests
    {
        /// <summary>
        /// Opens every card through the int form of Initial and returns only the handles it filled;
        /// the count assertion ties each test to a tester with exactly two cards.
        /// </summary>
        private static int[] OpenAll()
        {
            // 0x40 slots are the capacity handed to Initial; only the first count entries are
            // meaningful afterwards.
            int[] busIDs = new int[0x40];
            int[] handles = new int[0x40];
            int count = 0;
            CardDriver2.Initial(ref busIDs, ref handles, ref count);
            Assert.Equal(2, count);
            return handles.Take(count).ToArray();
        }

        [Fact]
        public void RegisterTestPrintsPassedForEveryCard()
        {
            string output = Capture.Run(() => new RegisterTester().RunRegisterTest()).Output;

            // The exact Passed line must appear twice, once per opened card, and no Failed text
            // may appear anywhere.
            Assert.Equal(2, output.Split('\n').Count(line => line == "Write register 1540, value 1234,readback value 1234, status - Passed"));
            Assert.DoesNotContain("Failed", output);
        }

        [Fact]
        public void DmaTestPrintsPassedForEveryValue()
        {
            string output = Capture.Run(() => new RegisterTester().RunDmaTest()).Output;

            // Four Passed lines are required, plus one specific write and readback line.
            Assert.Equal(4, output.Split('\n').Count(line => line.EndsWith("status - Passed")));
            Assert.Contains("DMA write 1540, value 305419896,readback value 305419896, status - Passed", output);
            Assert.DoesNotContain("Failed", output);
        }

        [Fact]
        public void InitialByCardIdFindsOnlyTheCardsWithThatCode()
        {
            int[] busIDs = new int[0x40];
            int[] handles = new int[0x40];
            int count = 0;
            // Filtering by the code 0x10000202 leaves a single card, at bus ID 1.
            CardDriver2.Initial(0x10000202, ref busIDs, ref handles, ref count);
            Assert.Equal(1, count);
            Assert.Equal(new[] { 1 }, busIDs.Take(count));

            uint[] uBusIDs = new uint[0x40];
            uint[] uHandles = new uint[0x40];
            uint uCount = 0;
            // The uint form with a code that matches no card leaves the count at zero and writes a
            // message to standard error instead of throwing.
            string error = Capture.Run(() => CardDriver2.Initial(0x10000303u, ref uBusIDs, ref uHandles, ref uCount)).Error;

            Assert.Equal(0u, uCount);
            Assert.Contains("10000303 | There is not any pcie device in this tester.", error);
        }

        [Fact]
        public void RegistersWrittenInOneFormAreReadBackInTheOther()
        {
            int[] handles = OpenAll();
            // Each card gets its own value row: card 0 writes 11,12 at offset 0x10 and card 1
            // writes 21,22.
            int[][] written = { new[] { 11, 12 }, new[] { 21, 22 } };
            CardDriver2.RegisterWrite(handles, 2, new[] { 0x10, 0x10 }, new[] { 2, 2 }, written);

            // The int handles are cast to uint so the uint and list forms address the same cards.
            uint[] uHandles = handles.Select(handle => (uint)handle).ToArray();
            // Rows start as null, so equal contents afterwards show that the list form creates
            // each row itself.
            List<List<uint>> read = new List<List<uint>> { null, null };
            CardDriver2.RegisterRead(uHandles, 2, new uint[] { 0x10, 0x10 }, new uint[] { 2, 2 }, ref read);
            Assert.Equal(new uint[] { 11, 12 }, read[0]);
            Assert.Equal(new uint[] { 21, 22 }, read[1]);

            // The direction is reversed here: the list form writes at 0x20 and the int-array form
            // reads it back.
            CardDriver2.RegisterWrite(uHandles, 2, new uint[] { 0x20, 0x20 }, new uint[] { 1, 1 }, new List<List<uint>> { new List<uint> { 31 }, new List<uint> { 41 } });
            int[][] readBack = { new int[1], new int[1] };
            CardDriver2.RegisterRead(handles, 2, new[] { 0x20, 0x20 }, new[] { 1, 1 }, ref readBack);
            Assert.Equal(new[] { 31 }, readBack[0]);
            Assert.Equal(new[] { 41 }, readBack[1]);
        }

        [Fact]
        public void DmaWrittenWithAWholeOffsetIsReadBackWithLowAndHighHalves()
        {
            int[] handles = OpenAll();
            uint[] uHandles = handles.Select(handle => (uint)handle).ToArray();
            CardDriver2.DMAWrite(uHandles, 2, new ulong[] { 0x800, 0x800 }, new uint[] { 2, 2 }, new List<List<uint>> { new List<uint> { 1, 2 }, new List<uint> { 3, 4 } });

            int[][] read = { new int[2], new int[2] };
            // The int form takes the offset as two ints, low 0x800 and high 0, and must reach the
            // same address as the ulong 0x800 above, reading back 1,2 and 3,4.
            CardDriver2.DMARead(handles, 2, new[] { 0x800, 0x800 }, new[] { 0, 0 }, new[] { 2, 2 }, ref read);
            Assert.Equal(new[] { 1, 2 }, read[0]);
            Assert.Equal(new[] { 3, 4 }, read[1]);

            // This write uses the split form (low 0x900, high 0) and the read uses the ulong form,
            // checking the mapping in the other direction.
            CardDriver2.DMAWrite(handles, 2, new[] { 0x900, 0x900 }, new[] { 0, 0 }, new[] { 1, 1 }, new[] { new[] { 5 }, new[] { 6 } });
            List<List<uint>> readBack = new List<List<uint>> { null, null };
            CardDriver2.DMARead(uHandles, 2, new ulong[] { 0x900, 0x900 }, new uint[] { 1, 1 }, ref readBack);
            Assert.Equal(new uint[] { 5 }, readBack[0]);
            Assert.Equal(new uint[] { 6 }, readBack[1]);
        }

        [Fact]
        public void ValueListsLongerThanTheSizeWriteOnlyTheSize()
        {
            uint[] uHandles = OpenAll().Select(handle => (uint)handle).ToArray();
            // Both cards share one list of 1 to 16; sharing a single reference is harmless because
            // the writes only read it.
            List<List<uint>> values = Enumerable.Repeat(Enumerable.Range(1, 16).Select(value => (uint)value).ToList(), 2).ToList();
            List<List<uint>> read = new List<List<uint>> { null, null };

            CardDriver2.RegisterWrite(uHandles, 2, new uint[] { 0x30, 0x30 }, new uint[] { 2, 2 }, values);
            CardDriver2.DMAWrite(uHandles, 2, new ulong[] { 0xA00, 0xA00 }, new uint[] { 2, 2 }, values);
            // Three words are read where two were written, so the expected 1,2,0 shows that only
            // size values were taken from the 16 supplied.
            CardDriver2.RegisterRead(uHandles, 2, new uint[] { 0x30, 0x30 }, new uint[] { 3, 3 }, ref read);
            Assert.Equal(new uint[] { 1, 2, 0 }, read[1]);
            // Reusing read shows that DMARead replaces the rows RegisterRead filled.
            CardDriver2.DMARead(uHandles, 2, new ulong[] { 0xA00, 0xA00 }, new uint[] { 3, 3 }, ref read);
            Assert.Equal(new uint[] { 1, 2, 0 }, read[1]);
        }

        [Fact]
        public void CloseLeavesNoCardOpen()
        {
            int[] handles = OpenAll();

            // Close is passed as a method group, and it must write nothing to standard error.
            var (_, closeError) = Capture.Run(CardDriver2.Close);
            int[][] read = { new int[1] };
            // The handle from before Close no longer names a device, so the read writes a
            // not-exist message instead of throwing.
            string error = Capture.Run(() => CardDriver2.RegisterRead(handles, 1, new[] { 0 }, new[] { 1 }, ref read)).Error;

            Assert.Equal("", closeError);
            Assert.Contains("register | read | There specificed device is not exist.", error);
        }

        [Fact]
        public void FewerValuesOrSizesThanCardsThrowTheLoggedErrorInEveryForm()
        {
            int[] open = OpenAll();
            // Three handles, with the first card listed twice, make every per-card argument three
            // long while only two cards are open.
            int[] handles = { open[0], open[1], open[0] };
            uint[] uHandles = handles.Select(handle => (uint)handle).ToArray();
            // These build count rows that each hold the value 1; a count below 3 leaves too few
            // rows for three handles.
            Func<int, List<List<uint>>> lists = count => Enumerable.Repeat(new List<uint> { 1 }, count).ToList();
            Func<int, int[][]> arrays = count => Enumerable.Repeat(new[] { 1 }, count).ToArray();
            uint[] sizes = { 1, 1, 1 };
            int[] intSizes = { 1, 1, 1 };
            // One entry per overload; in the write forms count limits the value rows, and in the
            // read forms it limits the sizes or the read buffer rows.
            Action<int>[] calls =
            {
                count => CardDriver2.RegisterWrite(uHandles, 3, new uint[3], sizes, lists(count)),
                count => { List<List<uint>> read = lists(3); CardDriver2.RegisterRead(uHandles, 3, new uint[3], sizes.Take(count).ToArray(), ref read); },
                count => CardDriver2.DMAWrite(uHandles, 3, new ulong[3], sizes, lists(count)),
                count => { List<List<uint>> read = lists(3); CardDriver2.DMARead(uHandles, 3, new ulong[3], sizes.Take(count).ToArray(), ref read); },
                count => CardDriver2.RegisterWrite(handles, 3, new int[3], intSizes, arrays(count)),
                count => { int[][] read = arrays(count); CardDriver2.RegisterRead(handles, 3, new int[3], intSizes, ref read); },
                count => CardDriver2.DMAWrite(handles, 3, new long[3], intSizes, arrays(count)),
                count => { int[][] read = arrays(count); CardDriver2.DMARead(handles, 3, new long[3], intSizes, ref read); },
                count => CardDriver2.DMAWrite(handles, 3, new int[3], new int[3], intSizes, arrays(count)),
                count => { int[][] read = arrays(count); CardDriver2.DMARead(handles, 3, new int[3], new int[3], intSizes, ref read); },
            };

            foreach (Action<int> call in calls)
            {
                // call(3) first proves each form succeeds with complete input, so the exception
                // below comes only from the shortage.
                call(3);
                // With one row for three handles, the call logs an error and throws SITEException;
                // Capture.Run keeps the logged text out of the test output.
                Capture.Run(() => Assert.Throws<SITEException>(() => call(1)));
            }
        }

        [Fact]
        public void DriverFailuresAreWrittenAsWarningsAndDoNotThrow()
        {
            int[] handles = OpenAll();

            // Handle 99 was never opened; the 0xC0000007 prefix is the code ErrorAgent maps to
            // Log, which is why nothing throws.
            string unknownHandle = Capture.Run(() => CardDriver2.RegisterWrite(new[] { 99 }, 1, new[] { 0 }, new[] { 1 }, new[] { new[] { 1 } })).Error;
            int[][] read = { new int[1] };
            // A high half of 1 places the DMA offset at 1 shifted left by 32, far past the offsets
            // used elsewhere, so setting the offset fails.
            string pastTheEnd = Capture.Run(() => CardDriver2.DMARead(handles, 1, new[] { 0 }, new[] { 1 }, new[] { 1 }, ref read)).Error;

            Assert.Contains("0xC0000007: 99 | register | write | There specificed device is not exist.", unknownHandle);
            Assert.Contains("DMA | read | Set device offset address fail.", pastTheEnd);
        }
    }
}
