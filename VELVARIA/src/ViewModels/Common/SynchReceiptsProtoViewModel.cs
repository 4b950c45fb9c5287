/*
 * Dialog view model holding only the protocol error message passed to its constructor.
 */
namespace VELVARIA.ViewModels.Common
{
    public class SynchReceiptsProtoViewModel : DialogViewModelBase
    {
        public SynchReceiptsProtoViewModel(string ErrorProtoMsg)
        {
            this.ErrorProtoMsg = ErrorProtoMsg;
        }
        
        public string ErrorProtoMsg { get; }
    }
}
