using System;
using System.IO;
using Xunit;

// The tests redirect Console and share the driver's cards: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DemoApp.Tests
{
    internal static class Capture
    {
        /// <summary>
        /// Runs the action and returns what it wrote to standard output and to standard error.
        /// </summary>
        public static (string Output, string Error) Run(Action action)
        {
            TextWriter oldOutput = Console.Out;
            TextWriter oldError = Console.Error;
            StringWriter output = new StringWriter();
            StringWriter error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps a throwing action, such as a failed assertion, from
                // leaving Console redirected for every later test.
                Console.SetOut(oldOutput);
                Console.SetError(oldError);
            }
            // Reached only when the action returns, so text written before an exception is dropped
            // with the exception.
            return (output.ToString(), error.ToString());
        }
    }
}
