using System;
using System.Collections.Generic;
using System.Threading;

namespace GalnoBex.Debugging
{
    /// <summary>
    /// Runs ITests, each on its own background thread, and stops them.
    /// </summary>
    public static class Tester
    {
        public static List<TestResult> RunTests(List<ITest> tests)
        {
            List<TestResult> results = new List<TestResult>();
            foreach (ITest test in tests)
            {
                TestResult result = new TestResult(test);
                results.Add(result);
                Run(result);
            }
            return results;
        }

        /// <summary>
        /// Runs again every test not running now.
        /// </summary>
        public static void ReRun(List<TestResult> results)
        {
            foreach (TestResult result in results)
            {
                if (!result.IsRunning)
                    Run(result);
            }
        }

        /// <summary>
        /// InitTest runs on the calling thread, Run on a new background thread. An exception or
        /// a forced stop fails the test.
        /// </summary>
        public static void Run(TestResult result)
        {
            result.Reset();
            result.Test.InitTest(result);
            result.HasRun = true;
            result.Thread = new Thread(() =>
            {
                try
                {
                    result.Test.Run(result);
                }
                catch (ThreadAbortException)
                {
                    result.Pass = false;
                    result.AddMessage("Force stopped");
                    Thread.ResetAbort();
                }
                catch (Exception ex)
                {
                    result.Pass = false;
                    result.Exception = ex;
                    result.AddMessage("Exception: " + ex.Message);
                }
            });
            result.Thread.IsBackground = true;
            result.Thread.Name = result.Test.TestName;
            result.Thread.Start();
        }

        /// <summary>
        /// Asks every running test to stop, then checks up to tries times, waitMilliseconds apart.
        /// Returns the number still running.
        /// </summary>
        public static int StopTests(List<TestResult> results, int tries, int waitMilliseconds)
        {
            return Stop(results, tries, waitMilliseconds, false);
        }

        /// <summary>
        /// As StopTests, but also aborts the test threads.
        /// </summary>
        public static int ForceStopTests(List<TestResult> results, int tries, int waitMilliseconds)
        {
            return Stop(results, tries, waitMilliseconds, true);
        }

        private static int Stop(List<TestResult> results, int tries, int waitMilliseconds, bool abort)
        {
            if (results == null)
                return 0;
            foreach (TestResult result in results)
            {
                if (!result.IsRunning)
                    continue;
                result.RequestCancel = true;
                if (abort)
                    result.Thread.Abort();
            }
            for (int i = 0; i < tries && CountRunning(results) > 0; i++)
                Thread.Sleep(waitMilliseconds);
            return CountRunning(results);
        }

        public static int CountRunning(List<TestResult> results)
        {
            return results.FindAll(r => r.IsRunning).Count;
        }
    }
}
