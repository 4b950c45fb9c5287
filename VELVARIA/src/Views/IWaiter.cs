/*
 * Waiter contract: show, close, a no-close mode, and a cancellation mode taking a
 * CancellationTokenSource.
 */
namespace VELVARIA.Views
{
    public interface IWaiter
    {
        void SetNoCloseMode();

        void ShowWaiter();

        void CloseWaiter();

        void SetCancelationModeOn(System.Threading.CancellationTokenSource cancellationToken);
    }
}
