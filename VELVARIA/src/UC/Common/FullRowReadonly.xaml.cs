/*
 * Read-only row showing a label and a value, whose text and label weight are dependency properties
 * that a parent can bind or style.
 */
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.Common
{
    public partial class FullRowReadonly : UserControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(FullRowReadonly), new PropertyMetadata(""));

        /// <summary>
        /// Registered without an explicit default, unlike Label and Value, which default to an
        /// empty string.
        /// </summary>
        public static readonly DependencyProperty LabelBoldnessProperty =
        DependencyProperty.Register(nameof(LabelBoldness), typeof(FontWeight), typeof(FullRowReadonly), new PropertyMetadata());

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(FullRowReadonly), new PropertyMetadata(""));

        /// <summary>
        /// Plain CLR properties, so they can be set in XAML but cannot be binding targets.
        /// </summary>
        public bool AlignColumnByLabel { get; set; } = false;
        public bool AlignColumnByValue { get; set; } = false;

        public FontWeight LabelBoldness
        {
            get { return (FontWeight)GetValue(LabelBoldnessProperty); }
            set { SetValue(LabelBoldnessProperty, value); }
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public FullRowReadonly()
        {
            InitializeComponent();
            // Setting DataContext on the inner Root element lets the inner XAML bind to these
            // properties, while bindings a parent puts on the control still use the parent's
            // context.
            Root.DataContext = this;
        }
    }
}
