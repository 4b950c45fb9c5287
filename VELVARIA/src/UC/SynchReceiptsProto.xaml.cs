using System.Windows.Controls;

namespace VELVARIA.UC
{
    /// <summary>
    /// Interaction logic for SynchReceiptsProto.xaml
    /// </summary>
    public partial class SynchReceiptsProto : UserControl
    {
        /// <summary>
        /// Hosts the synchronisation result view; no behaviour beyond InitializeComponent.
        /// </summary>
        public SynchReceiptsProto()
        {
            InitializeComponent();
        }
    }
}
