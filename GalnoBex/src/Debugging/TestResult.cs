using System;
using System.Collections.Generic;
using System.Text;

namespace GalnoBex.Debugging
{
    /// <summary>
    /// The state of one ITest run: progress, pass, messages and exception. The test writes it on
    /// its thread; RequestCancel asks the test to stop.
    /// </summary>
    public class TestResult
    {
        private readonly List<string> messages = new List<string>();

        public TestResult(ITest test)
        {
            Test = test;
        }

        public ITest Test { get; private set; }
        public int Total { get; set; }
        public int Progress { get; set; }
        public bool Pass { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// Set from another thread and polled by the test without a lock. volatile makes the
        /// request visible to the test's thread.
        /// </summary>
        public volatile bool RequestCancel;

        /// <summary>
        /// True while the test's thread is alive.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // Read into a local once so the null check and IsAlive see the same thread.
                System.Threading.Thread thread = Thread;
                return thread != null && thread.IsAlive;
            }
        }

        public bool HasRun { get; internal set; }
        internal System.Threading.Thread Thread { get; set; }

        public void AddMessage(string message)
        {
            // The test thread adds messages while other threads read them, so every access takes
            // the same lock.
            lock (messages)
                messages.Add(message);
        }

        public List<string> Messages
        {
            get
            {
                // Returns a copy so callers can enumerate it while the test keeps adding.
                lock (messages)
                    return new List<string>(messages);
            }
        }

        public string Status
        {
            get
            {
                // Running is checked first, so a live thread shows Running or Stopping whatever
                // Pass holds.
                if (IsRunning)
                    return RequestCancel ? "Stopping" : "Running";
                if (!HasRun)
                    return "Not started";
                return Pass ? "Passed" : "Failed";
            }
        }

        /// <summary>
        /// Clears the outcome of an earlier run.
        /// </summary>
        internal void Reset()
        {
            lock (messages)
                messages.Clear();
            Pass = false;
            Exception = null;
            RequestCancel = false;
            Progress = 0;
            Total = 0;
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            text.Append(Test.TestName + ": " + Status + " (" + Progress + "/" + Total + ")\r\n");
            foreach (string message in Messages)
                text.Append("    " + message + "\r\n");
            if (Exception != null)
                text.Append("    Exception: " + Exception + "\r\n");
            return text.ToString();
        }
    }
}
