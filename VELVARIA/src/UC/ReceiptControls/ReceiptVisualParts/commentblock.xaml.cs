/*
 * Code-behind for the receipt's comment block user control; it only loads the XAML layout, which
 * holds all its content.
 */
using VELVARIA.ViewModels;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.ReceiptVisualParts
{
    /// <summary>
    /// Логика взаимодействия для CommentBlock.xaml
    /// </summary>
    public partial class CommentBlock : UserControl
    {
        public CommentBlock()
        {
            InitializeComponent();
        }
    }
}
