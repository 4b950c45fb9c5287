/*
 * Shows and hides a shared wait window from any thread. StarWait stores the text and starts a
 * background thread that closes any open box and then creates a new one. StopWait starts a thread
 * that first joins the previous worker and then closes the box, so the close is requested only
 * after the start's thread has finished. isRun and _waitBox are touched only inside callbacks
 * passed to MainData.RunSafeMetodInMainProc.
 */
using System.Threading;
using System.Windows;
using System.Windows.Documents;

namespace VELVARIA
{
    public static class WaitBox
    {
        private static VELVARIA.Helpers.WaitBox.WaitBoxWindow _waitBox = null;

        private static bool isRun = false;

        private static string _waitBoxText;
        
        private static Thread _Worker;

        public static void RunProc()
        {
            // Closes a box left open by an earlier StarWait before a new one replaces it.
            TermProc();

            MainData.RunSafeMetodInMainProc(() =>
            {
                isRun = true;
                _waitBox = new VELVARIA.Helpers.WaitBox.WaitBoxWindow();
                _waitBox.StarWait(_waitBoxText);
            }, true);

        }

        private static void Run()
        {
            _Worker = new Thread(RunProc);
            _Worker.IsBackground = true;
            _Worker.Start();
        }

        /// <summary>
        /// Does nothing unless a box was started, so StopWait before StarWait is harmless. The
        /// check runs on the main thread after any box creation posted before it.
        /// </summary>
        public static void TermProc()
        {
            MainData.RunSafeMetodInMainProc(() =>
            {
                if (isRun)
                {
                    _waitBox.StopWait();
                    isRun = false;
                }
            }, true);
        }

        private static void Term()
        {
            // Captured before _Worker is replaced, so the new thread waits on the previous worker
            // and not on itself.
            Thread previous = _Worker;
            _Worker = new Thread(() =>
            {
                if (previous != null)
                    previous.Join();
                TermProc();
            });
            _Worker.IsBackground = true;
            _Worker.Start();
        }

        public static void StarWait(string waitBoxText)
        {
            _waitBoxText = waitBoxText;
            Run();
        }

        public static void StopWait()
        {
            Term();
        }
    }
}
