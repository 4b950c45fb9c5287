using System.Windows.Controls;

namespace VELVARIA.UC.GoodsControls
{
    /// <summary>
    /// The rate dialog's view; its DataContext is an EditRateViewModel.
    /// </summary>
    public partial class UCEditRate : UserControl
    {
        public UCEditRate()
        {
            InitializeComponent();
        }
    }
}
