/*
 * Wait dialog built from its XAML; the string constructor additionally puts the given text into
 * edMessage.
 */
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Views
{
    /// <summary>
    /// Interaction logic for AnimatedWaitView.xaml
    /// </summary>
    public partial class AnimatedWaitView : Waiter
    {
        public AnimatedWaitView()
        {
            InitializeComponent();
        }

        public AnimatedWaitView(string msg) : this()
        {
            edMessage.Text = msg;
        }
    }
}
