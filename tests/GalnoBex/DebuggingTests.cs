/*
 * Runs sample tests through the Tester harness. The harness starts each ITest on a thread with a
 * TestResult it reports into. It then asks the tests to stop, force-stops those that ignore the
 * request, and reruns them. SampleTest's name picks its behaviour. WaitUntil pumps the message
 * loop while polling, because results arrive from other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalnoBex.Debugging;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    /// <summary>
    /// Passes, fails, throws, waits for a cancel, or ignores it, as named.
    /// </summary>
    public class SampleTest : ITest
    {
        public string TestName { get; set; }
        /// <summary>
        /// A public field lets Interlocked increment it atomically and lets the test read the count
        /// after a rerun.
        /// </summary>
        public int Runs;

        public SampleTest(string name) { TestName = name; }

        public void InitTest(TestResult testResult)
        {
            // Total is 2 because a run that finishes advances Progress twice.
            testResult.Total = 2;
        }

        public void Run(TestResult testResult)
        {
            Interlocked.Increment(ref Runs);
            testResult.AddMessage("run " + Runs);
            testResult.Progress++;
            switch (TestName)
            {
                case "throws":
                    throw new InvalidOperationException("broken");
                case "waits":
                    while (!testResult.RequestCancel) Thread.Sleep(10);
                    testResult.AddMessage("User Cancelled");
                    return;
                case "hangs":
                    while (true) Thread.Sleep(10);
            }
            testResult.Progress++;
            testResult.Pass = TestName == "passes";
        }
    }

    public class DebuggingTests
    {
        /// <summary>
        /// Polls up to 200 times at 25 ms, about five seconds, then asserts, so a timeout fails the
        /// calling test.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(25);
            }
            Assert.True(condition());
        }

        [Fact]
        public void TesterRunsTestsOnThreadsAndStopsThem()
        {
            var tests = new List<ITest> { new SampleTest("passes"), new SampleTest("fails"), new SampleTest("throws"), new SampleTest("waits"), new SampleTest("hangs") };
            List<TestResult> results = Tester.RunTests(tests);
            // Two tests keep running: the one waiting for a cancel and the endless loop.
            WaitUntil(() => Tester.CountRunning(results) == 2);
            // The thrown exception is recorded as Failed, and the exception is kept on its result.
            Assert.Equal(new[] { "Passed", "Failed", "Failed", "Running", "Running" }, results.Select(r => r.Status));
            Assert.Equal(2, results[0].Progress);
            Assert.Equal("broken", results[2].Exception.Message);
            Assert.Contains("Exception: broken", results[2].ToString());

            // A stop asks; only the test that listens ends.
            Assert.Equal(1, Tester.StopTests(results, 3, 20));
            Assert.Equal("Failed", results[3].Status);
            Assert.Contains("User Cancelled", results[3].Messages);
            // Forcing ends the endless loop and adds a Force stopped message, and none remain
            // running.
            Assert.Equal(0, Tester.ForceStopTests(results, 50, 20));
            Assert.Contains("Force stopped", results[4].Messages);

            Tester.ReRun(results);
            WaitUntil(() => results[0].Status == "Passed");
            Assert.Equal(2, ((SampleTest)tests[0]).Runs);
            // A rerun clears earlier messages, so only the second run's message is left.
            Assert.Equal(new List<string> { "run 2" }, results[0].Messages);
            Assert.Equal(0, Tester.ForceStopTests(results, 50, 20));
            // A null result list is accepted and reports zero.
            Assert.Equal(0, Tester.StopTests(null, 1, 1));
        }
    }
}
