using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One window thread for all tests; Run executes on it and waits.
    /// </summary>
    static class Ui
    {
        private static readonly Control Anchor = Start();

        private static Control Start()
        {
            Control anchor = null;
            var ready = new ManualResetEvent(false);
            new Thread(() =>
            {
                anchor = new Control();
                anchor.CreateControl();
                IntPtr handle = anchor.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
            return anchor;
        }

        public static T Run<T>(Func<T> func) => (T)Anchor.Invoke(func);

        public static void Run(Action action) => Anchor.Invoke(action);

        /// <summary>
        /// Waits up to ten seconds for the condition, read on the window thread.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
