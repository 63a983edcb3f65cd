/*
 * Tests the process-wide Sdk singleton: its logging handler, closing and reopening, the error
 * raised while closed, and the build details it reports. The test closes the SDK partway through,
 * so the assembly attribute keeps tests from running in parallel. The finally block removes the
 * handler and reopens the SDK so that later tests find it open.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GARTARO.CameraSdk;
using Xunit;

// The tests share the one SDK and its simulated cameras, and the SDK test closes it for a while.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARTARO.CameraSdk.Tests
{
    public class SdkTests
    {
        [Fact]
        public void SdkOpensClosesReportsItsBuildAndHandsOnLogAndErrorMessages()
        {
            var messages = new List<KeyValuePair<Sdk.LogMessageLevel, string>>();
            Sdk.LogHandlerFunction handler = (level, message) => messages.Add(new KeyValuePair<Sdk.LogMessageLevel, string>(level, message));
            Sdk sdk = Sdk.Get;
            Assert.Same(sdk, Sdk.Get);
            // Listing cameras first makes sure the SDK is open, so the close below has something
            // to close and logs it.
            Camera.GetAvailableCameras();

            try
            {
                // The handler is attached before closing so that the INFO message about the close
                // is captured.
                sdk.SetLoggingHandler(handler);
                sdk.EnsureClosed();
                Assert.Contains(messages, m => m.Key == Sdk.LogMessageLevel.INFO && m.Value.Contains("closed"));

                // Closing detached the printer; the refusal while closed carries the native text.
                sdk.SetLoggingHandler(handler);
                var refused = Assert.Throws<SdkException>(() => Camera.GetAvailableCameras());
                Assert.Equal(ErrorCode.kErrorSdkNotOpen, refused.ErrorCode);
                Assert.Contains("not open", refused.ErrorMessage);
                // The exception prints as its type, the code in parentheses, then the native
                // message.
                Assert.Equal("SdkException (kErrorSdkNotOpen) : " + refused.ErrorMessage, refused.ToString());
                Assert.Contains(new KeyValuePair<Sdk.LogMessageLevel, string>(Sdk.LogMessageLevel.ERROR, refused.ErrorMessage), messages);

                sdk.EnsureOpen();
                // A second EnsureOpen on an open SDK logs nothing more, so exactly one "opened"
                // message is expected.
                sdk.EnsureOpen();
                Assert.Single(messages, m => m.Key == Sdk.LogMessageLevel.INFO && m.Value.Contains("opened"));
                Assert.Equal(new Version(1, 0, 3), sdk.GetVersion());
                Assert.InRange(sdk.GetBuildDate(), new DateTime(2020, 1, 1), DateTime.Now.AddDays(1));
                Assert.Matches(new Regex("^[0-9a-f]{16}$"), sdk.GetBuildHash());
                Assert.StartsWith("gcc ", sdk.GetBuildCompiler());

                // Once the handler is cleared, the failing open below must not add any message.
                sdk.ClearLoggingHandler();
                int seen = messages.Count;
                Assert.Throws<SdkException>(() => Camera.OpenUsbCamera("no such serial"));
                Assert.Equal(seen, messages.Count);
            }
            finally
            {
                sdk.ClearLoggingHandler();
                // Reopens the SDK even if an assertion failed, so later tests find it open.
                sdk.EnsureOpen();
            }
        }
    }
}
