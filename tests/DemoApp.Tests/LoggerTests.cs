/*
 * Checks the Logger's two outcomes through captured standard error. A detailed warning is written
 * under 0xC0000007 with every part and the exception text, and it does not throw, while
 * LogExceptionStack writes the exception and throws a SITEException wrapping it. The
 * initialization text resource must also be non-empty.
 */
using System;
using ErrorHandler.Models;
using ErrorLogging;
using Xunit;

namespace DemoApp.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WarningIsWrittenWithAllItsPartsAndDoesNotThrow()
        {
            string error = Capture.Run(() => Logger.WarnDetailedWithException("10000101", "DMA", "read", "Read data fail.", new InvalidOperationException("bus gone"))).Error;

            Assert.Contains("0xC0000007: 10000101 | DMA | read | Read data fail.", error);
            Assert.Contains("bus gone", error);
        }

        [Fact]
        public void LogExceptionStackThrowsSITEExceptionCarryingTheException()
        {
            InvalidOperationException cause = new InvalidOperationException("bus gone");
            SITEException thrown = null;

            // thrown is assigned inside the lambda so it can be examined after Capture.Run has
            // restored the console.
            string error = Capture.Run(() => thrown = Assert.Throws<SITEException>(() => Logger.LogExceptionStack(cause))).Error;

            // Assert.Same requires the very instance passed in as InnerException.
            Assert.Same(cause, thrown.InnerException);
            Assert.Contains("0xC0000001", thrown.Message);
            Assert.Contains("bus gone", error);
        }

        [Fact]
        public void InitializationExceptionTextIsReadFromTheResource()
        {
            Assert.False(string.IsNullOrEmpty(ResourceStrings.ResourceText.InitializationExceptionText()));
        }
    }
}
