/*
 * Small wait dialog that shows a message and an animated logo, optionally with a countdown whose
 * remaining time refreshes timerMessage on each tick. Its close handling builds on Waiter's
 * IsCanClose flag and cancellation source: when cancellation is possible and not yet requested,
 * the user must confirm; confirming cancels the token and re-enables the owner that ShowWaiter
 * disabled, while declining keeps the window open. A window in no-close mode rejects every close.
 */
using VELVARIA.Timers;
using VELVARIA.Views;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Views
{
    public partial class AnimatedWaitViewSmall : Waiter
    {
        CountDownTimer countDown;

        public AnimatedWaitViewSmall(string messageText)
        {
            InitializeComponent();

            SetAnimationOptins();

            edMessage.Text = messageText;
        }

        public AnimatedWaitViewSmall(string messageText, double limit) : this(messageText)
        {
            // The limit is taken as milliseconds; the timer is started on Loaded so the countdown
            // runs from when the window is shown.
            countDown = new CountDownTimer(TimeSpan.FromMilliseconds(limit), 100);
            countDown.TimeChanged += CountDown_TimeChanged;
            Loaded += AnimatedWaitViewSmall_Loaded;
        }

        private void CountDown_TimeChanged()
        {
            timerMessage.Text = countDown.TimeLeftStr;
        }

        private void AnimatedWaitViewSmall_Loaded(object sender, RoutedEventArgs e)
        {
            countDown.Start();
        }

        void SetAnimationOptins()
        {
            WpfAnimatedGif.ImageBehavior.SetAutoStart(SplashLogo, false);
            WpfAnimatedGif.ImageBehavior.SetAutoStart(SplashLogo, true);
        }

        /// <summary>
        /// With a live cancellation source, closing asks for confirmation; a No vetoes the close, a
        /// Yes cancels the token.
        /// </summary>
        private void Waiter_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IsCanClose)
            {
                if (cancellationToken != null)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        MessageBoxResult mr = LANLARELMessageBox.ShowYesNo("Відміна транзакції може привести до втрати даних.\nВи дійсно впевнені, що бажаєте скасувати процес?");

                        if (mr == MessageBoxResult.Yes)
                        {
                            Core.Utils.Logger.LogInfo("Операція скасована користувачем - " + "\"" + edMessage.Text + "\"");
                            cancellationToken.Cancel();
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                        // True only after a Yes here or a cancel made elsewhere; the owner is
                        // re-enabled because ShowWaiter disabled it.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            if (Owner != null)
                            {
                                if (Owner.IsEnabled == false)
                                {
                                    Owner.IsEnabled = true;
                                }
                            }
                        }
                    }
                }
            }

            // No-close mode vetoes every close attempt.
            if (!IsCanClose)
            {
                e.Cancel = true;
                return;
            }
            // The countdown stops only when the close goes ahead, so a declined cancel keeps it
            // ticking.
            if ((countDown != null) && (!e.Cancel))
            {
                countDown.Stop();
            }
        }

        /// <summary>
        /// Ignored in no-close mode.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (IsCanClose)
            {
                Close();
            }
        }
    }
}
