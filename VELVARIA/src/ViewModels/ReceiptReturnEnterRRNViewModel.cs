/*
 * Dialog asking for an RRN; the field is checked as non-empty on each change and again in
 * ValidateForm.
 */
namespace VELVARIA.ViewModels
{
    public class ReceiptReturnEnterRRNViewModel : DialogViewModelBase
    {

        private string rrn;

        public string RRN { get => rrn; set { if (SetField(ref rrn, value)) ValidateEmptyField(rrn, "RRN"); } 
        }

        protected override void ValidateForm()
        {
            ValidateEmptyField(rrn, nameof(RRN));
        }
    }
}
