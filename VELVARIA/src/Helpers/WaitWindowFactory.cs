using VELVARIA.Views;

namespace VELVARIA.Helpers
{
    /// <summary>
    /// Wait windows of the program's own views: WaitView (title and text), AnimatedWaitView and
    /// AnimatedWaitViewSmall (with a countdown of limit milliseconds).
    /// </summary>
    public class WaitWindowFactory : IWaitWindowFactory
    {
        public IWaiter CreateTextWaitWindow(string mainText, string subText)
        {
            return new WaitView(mainText, subText);
        }

        public IWaiter CreateAnimatedWaitWindow(string mainText)
        {
            return new AnimatedWaitView(mainText);
        }

        public IWaiter CreateSmallAnimatedWaitWindow(string mainText)
        {
            return new AnimatedWaitViewSmall(mainText);
        }

        public IWaiter CreateSmallAnimatedWaitWindowWithTimer(string mainText, double limit)
        {
            return new AnimatedWaitViewSmall(mainText, limit);
        }
    }
}
