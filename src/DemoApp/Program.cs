/*
 * Runs the register write/read-back test, then the DMA test, against the detected cards, and waits
 * for a key press before exiting with 0.
 */
namespace DemoApp
{
    using PcieRegisterDemo;
    using System;
    using System.Runtime.CompilerServices;

    internal class Program
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Main()
        {
            RegisterTester tester = new RegisterTester();
            tester.RunRegisterTest();
            tester.RunDmaTest();
            Console.ReadKey();
            return 0;
        }
    }
}
