/*
 * Wait dialog base that disables its owner while shown and carries a close permission flag plus an
 * optional cancellation source. CloseWaiter forces the dialog closable, cancels a token not yet
 * cancelled, closes it and re-enables the owner, logging any exception.
 */
using VELVARIA.Core.Utils;
using System;
using System.Threading;
using System.Windows;

namespace VELVARIA.Views
{
    public class Waiter : BaseDialog, IWaiter
    {
        public bool IsCanClose = true;
        public CancellationTokenSource cancellationToken;

        public void SetNoCloseMode()
        {
            IsCanClose = false;
        }

        /// <summary>
        /// Passing null leaves the dialog closable with no cancellation to confirm.
        /// </summary>
        public void SetCancelationModeOn(CancellationTokenSource cancellationToken = null)
        {
            this.cancellationToken = cancellationToken;
            IsCanClose = true;
        }

        public void ShowWaiter()
		{
			try
			{
				if (Owner != null)
				{
					Owner.IsEnabled = false;
				}
				Show();
			}
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

		public void CloseWaiter()
		{
			try
			{
				// Set first so the closing handler does not veto this close.
				IsCanClose = true;
				if (cancellationToken != null && !(cancellationToken.IsCancellationRequested))
					cancellationToken.Cancel();
				Close();
				if (Owner != null)
					Owner.IsEnabled = true;
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}
    }
}
