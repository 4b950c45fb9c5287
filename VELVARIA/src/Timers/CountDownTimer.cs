/*
 * Counts down a fixed time limit using a WPF dispatcher timer together with a stopwatch. The
 * dispatcher timer only produces the ticks, while the stopwatch measures the real elapsed time, so
 * the remaining time does not drift when ticks arrive late. Each tick raises TimeChanged. Once the
 * elapsed time passes the limit, the tick raises CountDownFinished and stops both clocks.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace VELVARIA.Timers
{
    public class CountDownTimer
    {
        DispatcherTimer timer = new DispatcherTimer();
        private TimeSpan limit = TimeSpan.FromMilliseconds(30000); // 30 seconds 
        Stopwatch stopWatch = new Stopwatch();

        public event Action TimeChanged;
        public event Action CountDownFinished;
        /// <summary>
        /// Only reachable through the public constructor, which chains here first so the tick
        /// handler is attached before the limit is set.
        /// </summary>
        CountDownTimer(double step)
        {
            timer.Interval = TimeSpan.FromMilliseconds(step); // Разница между сработкой таймера.
            timer.Tick += TimerTick;
        }

        public CountDownTimer(TimeSpan limit, double step) : this(step)
        {
            SetLimit(limit);
        }

        private bool IsRunning => timer.IsEnabled;

        private TimeSpan TimeLeft
        {
            get
            {
                return TimeLeftMs > 0 ? TimeSpan.FromMilliseconds(TimeLeftMs) : new TimeSpan(0);
            }
        }
        private double TimeLeftMs => limit.TotalMilliseconds - stopWatch.ElapsedMilliseconds;

        /// <summary>
        /// The test is strictly below zero, so finishing waits for the first tick after the limit
        /// has been passed.
        /// </summary>
        private bool MustStop => TimeLeftMs < 0;

        public string TimeLeftSecStr => TimeLeft.ToString(@"ss");
        /// <summary>
        /// E.g. limit 30000 ms with 12345 ms elapsed leaves 17655 ms, shown as "00:17" here and
        /// "00:17.655" by TimeLeftMsStr; an overrun is clamped to 00:00.
        /// </summary>
        public string TimeLeftStr => TimeLeft.ToString($@"mm\:ss");
        public string TimeLeftMsStr => TimeLeft.ToString($@"mm\:ss\.fff");

        private void TimerTick(object sender, EventArgs e)
        {
            TimeChanged?.Invoke(); // Говорим что время изменилось.
            if (MustStop)
            {
                CountDownFinished?.Invoke(); // Если время вышло то уведомляем что таймер закончил работу.
                stopWatch.Stop();
                timer.Stop();
            }
        }

        private void SetLimit(TimeSpan ts)
        {
            limit = ts;
            TimeChanged?.Invoke();
        }

        public void Start()
        {
            timer.Start();
            stopWatch.Start();
        }

        /// <summary>
        /// Pauses without resetting the stopwatch, so a later Start resumes from the time already
        /// elapsed; only Restart counts from zero again.
        /// </summary>
        public void Stop()
        {
            timer.Stop();
            stopWatch.Stop();
        }

        public void Restart()
        {
            if (timer.IsEnabled)
                timer.Stop();
            if (stopWatch.IsRunning)
            {
                stopWatch.Stop();
            }
            stopWatch.Reset();

            Start();
        }
    }
}
