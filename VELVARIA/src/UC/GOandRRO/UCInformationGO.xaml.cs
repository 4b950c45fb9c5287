using System.Windows.Controls;

namespace VELVARIA.UC.GOandRRO
{
    /// <summary>
    /// The new business unit dialog's view; its DataContext is an InformationGOViewModel.
    /// </summary>
    public partial class UCInformationGO : UserControl
    {
        public UCInformationGO()
        {
            InitializeComponent();
        }
    }
}
