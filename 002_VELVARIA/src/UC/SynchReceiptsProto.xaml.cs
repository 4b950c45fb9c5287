using System.Windows.Controls;

namespace VELVARIA.UC
{
    /// <summary>
    /// Interaction logic for SynchReceiptsProto.xaml
    /// </summary>
    public partial class SynchReceiptsProto : UserControl
    {
        /// <summary>
        /// Holds only an empty Grid and has no behaviour beyond InitializeComponent.
        /// </summary>
        public SynchReceiptsProto()
        {
            InitializeComponent();
        }
    }
}
