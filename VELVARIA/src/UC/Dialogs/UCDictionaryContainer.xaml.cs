using System.Windows.Controls;

namespace VELVARIA.UC.Dialogs
{
    /// <summary>
    /// The pick-list dialog's view (units, UKTZED, DKPP); its DataContext is a
    /// DictionaryContainerViewModel.
    /// </summary>
    public partial class UCDictionaryContainer : UserControl
    {
        public UCDictionaryContainer()
        {
            InitializeComponent();
        }
    }
}
