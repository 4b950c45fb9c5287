using System.Security;

namespace VELVARIA.ViewModels
{
    /// <summary>
    /// Asks for the key's password of an operation when it is not kept for the session; the view
    /// hands the typed password over as it changes.
    /// </summary>
    public class OprPasswordViewModel : DialogViewModelBase
    {
        public SecureString Password { get; set; }
    }
}
