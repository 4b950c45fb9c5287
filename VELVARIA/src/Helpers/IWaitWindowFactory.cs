/*
 * Creates wait indicators: plain text with a subtitle, full or small animations, and a small
 * animation with a numeric limit. Each returns an IWaiter.
 */
using VELVARIA.Views;

namespace VELVARIA.Helpers
{
    public interface IWaitWindowFactory
    {
        IWaiter CreateTextWaitWindow(string mainText, string subText);
        IWaiter CreateAnimatedWaitWindow(string mainText);
        IWaiter CreateSmallAnimatedWaitWindow(string mainText);
        IWaiter CreateSmallAnimatedWaitWindowWithTimer(string mainText, double limit);
    }
}
