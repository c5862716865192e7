/*
 * Writes known values to every detected card through the card driver, reads them back, and prints
 * Passed or Failed for each value. Both tests follow the same sequence: initialize to learn the
 * card handles and count, build parallel per-card arrays of handle, offset, count and data, write,
 * read into preallocated buffers, then compare element by element. The register test closes the
 * driver after reading. The DMA test initializes with an extra leading argument.
 */
namespace PcieRegisterDemo
{
    using System;
    using System.Runtime.CompilerServices;
    using Teldetra.CardDriver;

    internal class RegisterTester
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int RunRegisterTest()
        {
            // The driver fills these fixed 64-entry buffers with bus IDs and handles, and
            // numberOfCards reports how many of the entries are valid.
            int[] busIDArray = new int[0x40];
            int[] handleArray = new int[0x40];
            int numberOfCards = 0;
            CardDriver2.Initial(ref busIDArray, ref handleArray, ref numberOfCards);
            if (numberOfCards == 0)
            {
                Console.WriteLine("Don't find any zalsaza pcie card in the tester.");
                return 0;
            }
            int[] cardNo = new int[numberOfCards];
            int[] regOffset = new int[numberOfCards];
            int[] regNumber = new int[numberOfCards];
            int[][] regValue = new int[numberOfCards][];
            int[][] orgValue = new int[numberOfCards][];

            // Each card is addressed by its handle and gets one dword at offset 0x604 (printed as
            // 1540) with value 0x4d2 (1234). orgValue is sized to regNumber so the read has a slot
            // for every value.
            for (int i = 0; i < numberOfCards; i++)
            {
                cardNo[i] = handleArray[i];
                regOffset[i] = 0x604;
                regNumber[i] = 1;
                regValue[i] = new int[] { 0x4d2 };
                orgValue[i] = new int[regNumber[i]];
            }
            CardDriver2.RegisterWrite(cardNo, numberOfCards, regOffset, regNumber, regValue);
            // Read-back uses the same offsets and counts, so orgValue[j][k] lines up with
            // regValue[j][k] in the comparison below.
            CardDriver2.RegisterRead(cardNo, numberOfCards, regOffset, regNumber, ref orgValue);
            CardDriver2.Close();
            for (int j = 0; j < regNumber.Length; j++)
            {
                for (int k = 0; k < regNumber[j]; k++)
                {
                    if (orgValue[j][k] == regValue[j][k])
                    {
                        Console.Write("Write register {0}, value {1},readback value {2}, status - {3}\n", new object[] { regOffset[j], regValue[j][k], orgValue[j][k], "Passed" });
                    }
                    else
                        Console.Write("Write register {0}, value {1},readback value {2}, status - {3}\n", new object[] { regOffset[j], regValue[j][k], orgValue[j][k], "Failed" });
                }
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int RunDmaTest()
        {
            int[] busIDArray = new int[0x40];
            int[] handleArray = new int[0x40];
            int numberOfCards = 0;
            // Unlike RunRegisterTest, this initialization passes a code as its first argument
            // before the output buffers.
            CardDriver2.Initial(0x10000101, ref busIDArray, ref handleArray, ref numberOfCards);
            if (numberOfCards == 0)
            {
                Console.WriteLine("Don't find any zalsaza pcie card in the tester.");
                return 0;
            }
            int[] cardNo = new int[numberOfCards];
            long[] dmaAddr = new long[numberOfCards];
            int[] dmaNumber = new int[numberOfCards];
            int[][] writeData = new int[numberOfCards][];
            int[][] readData = new int[numberOfCards][];
            for (int i = 0; i < numberOfCards; i++)
            {
                cardNo[i] = handleArray[i];
                dmaAddr[i] = 0x604L;
                dmaNumber[i] = 4;
                // Each card gets four dwords at DMA address 0x604, and readData is allocated with
                // dmaNumber entries to receive them.
                writeData[i] = new int[] { 0x4d2, 0x12345678, 0x12345670, 0x12345671 };
                readData[i] = new int[dmaNumber[i]];
            }
            CardDriver2.DMAWrite(cardNo, numberOfCards, dmaAddr, dmaNumber, writeData);
            CardDriver2.DMARead(cardNo, numberOfCards, dmaAddr, dmaNumber, ref readData);
            // The outer loop runs over cards and the inner loop over each card's dwords. A
            // mismatch in any element is printed without stopping the loop.
            for (int j = 0; j < dmaNumber.Length; j++)
            {
                for (int k = 0; k < dmaNumber[j]; k++)
                {
                    if (readData[j][k] == writeData[j][k])
                    {
                        Console.Write("DMA write {0}, value {1},readback value {2}, status - {3}\n", new object[] { dmaAddr[j], writeData[j][k], readData[j][k], "Passed" });
                    }
                    else
                        Console.Write("DMA read {0}, value {1},readback value {2}, status - {3}\n", new object[] { dmaAddr[j], writeData[j][k], readData[j][k], "Failed" });
                }
            }
            return 0;
        }
    }
}
