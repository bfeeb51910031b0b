using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BriviTia.Tests
{
    /// <summary>
    /// Two linked pseudo-terminals made by socat: App for the project's code, Device for the
    /// scale's end.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat;
        private readonly string folder = Directory.CreateTempSubdirectory("pty").FullName;

        public string App => Path.Combine(folder, "app");
        public string Device => Path.Combine(folder, "device");

        /// <summary>
        /// DataReceived runs on the thread pool, and the scale's listener sleeps there for 5 s
        /// after a Reset reply; with several ports open at once the pool would start threads too
        /// slowly.
        /// </summary>
        static PtyPair()
        {
            ThreadPool.SetMinThreads(32, 32);
        }

        public PtyPair()
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={App} pty,raw,echo=0,link={Device}");
            Wait.Until(() => File.Exists(App) && File.Exists(Device), 5000);
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
