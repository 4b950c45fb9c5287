/*
 * A reusable receipt section that shows a header, a list of receipt positions and a sum, all
 * exposed as dependency properties a parent view can bind. The constructor sets the inner root's
 * data context to the control itself, so the XAML reads these properties directly. Change
 * callbacks are registered for the positions and the sum.
 */
using VELVARIA.ViewModels;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.ReceiptVisualParts
{
    public partial class PawnshopBlock : UserControl
    {

        /// <summary>
        /// Title text of the block; defaults to an empty string, not null.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(PawnshopBlock),
                new PropertyMetadata(""));

        /// <summary>
        /// Positions shown in the block; null until a parent assigns or binds a collection.
        /// </summary>
        public static readonly DependencyProperty PositionsProperty =
            DependencyProperty.Register("Positions", typeof(ObservableCollection<ReceiptPositionViewModel>), typeof(PawnshopBlock),
                new PropertyMetadata(null, OnPositionsChanged));

        /// <summary>
        /// Total shown for the block; starts at zero.
        /// </summary>
        public static readonly DependencyProperty SumProperty =
            DependencyProperty.Register("Sum", typeof(decimal), typeof(PawnshopBlock),
                new PropertyMetadata(decimal.Zero, OnSumChanged));

        private static void OnSumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnPositionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public PawnshopBlock()
        {
            InitializeComponent();
            // Only the inner root points at the control itself, so the control's own DataContext,
            // which a parent's bindings on Header, Positions and Sum resolve against, stays
            // inherited.
            root.DataContext = this;
        }

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public ObservableCollection<ReceiptPositionViewModel> Positions
        {
            get { return (ObservableCollection<ReceiptPositionViewModel>)GetValue(PositionsProperty); }
            set { SetValue(PositionsProperty, value); }
        }

        public decimal Sum
        {
            get { return (decimal)GetValue(SumProperty); }
            set { SetValue(SumProperty, value); }
        }

   
    }
}
