/*
 * A three-state sort toggle drawn as an image. Each left click on the template's image cycles
 * WithoutSort, Ascending, Descending and back to WithoutSort. The click swaps the icon set chosen
 * by SortButtonMode and reports the new state, tagged with the control's Name, first through
 * OnSortStateChanged and then through SortStateChangedCommand. Changing DefaultSortState sets
 * CurrentState to the new value.
 */
using VELVARIA.Helpers.CustomControls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace VELVARIA.Helpers.CustomControls
{
    public class SortButton : Control
    {
        /// <summary>
        /// Each state carries a Description attribute with its display text.
        /// </summary>
        public enum SortState
        {
            [Description("За зростанням")]
            Ascending,
            [Description("По спаданню")]
            Descending,
            [Description("Без сортування")]
            WithoutSort
        }

        public enum SortImageMode
        {
            Default,
            Alphabet
        }

        /// <summary>
        /// Payload sent to both the event and the command. Name is the control's Name, so one
        /// handler can tell several buttons apart.
        /// </summary>
        public class SortOption
        {
            public string Name { get; set; }

            public SortState SortState { get; set; }
        }

        public static readonly DependencyProperty SortImageModeProperty;

        public static readonly DependencyProperty SortStateChangedCommandProperty;

        public static readonly DependencyProperty DefaultSortStateProperty;

        /// <summary>
        /// Plain backing field for CurrentState. It is not a dependency property, so a change
        /// raises no binding notification.
        /// </summary>
        private SortState currentState { get; set; }

        private Image buttonImage { get; set; }

        static SortButton()
        {
            SortImageModeProperty = DependencyProperty.Register("SortButtonMode", typeof(SortImageMode), typeof(SortButton), new PropertyMetadata(SortImageMode.Default));
            SortStateChangedCommandProperty = DependencyProperty.Register("SortStateChangedCommand", typeof(ICommand), typeof(SortButton), new PropertyMetadata(null));
            // The callback runs only when the value changes. Setting DefaultSortState to
            // WithoutSort, which is already its default, therefore does not touch CurrentState.
            DefaultSortStateProperty = DependencyProperty.Register("DefaultSortState", typeof(SortState), typeof(SortButton), new PropertyMetadata(SortState.WithoutSort, OnDefaultSortStateChanged));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SortButton), new FrameworkPropertyMetadata(typeof(SortButton)));
        }

        public SortImageMode SortButtonMode
        {
            get { return (SortImageMode)GetValue(SortImageModeProperty); }
            set { SetValue(SortImageModeProperty, value); }
        }

        public ICommand SortStateChangedCommand
        {
            get { return (ICommand)GetValue(SortStateChangedCommandProperty); }
            set { SetValue(SortStateChangedCommandProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            buttonImage = (Template.FindName("buttonImage", this) as Image);
            buttonImage.MouseLeftButtonDown += ButtonImage_MouseLeftButtonDown;
            // Overrides any state set before the template was applied, including one taken from
            // DefaultSortState.
            CurrentState = SortState.WithoutSort;
        }

        public event Action<SortOption> OnSortStateChanged;

        public SortState DefaultSortState
        {
            get
            {
                return (SortState)GetValue(DefaultSortStateProperty);
            }
            set
            {
                SetValue(DefaultSortStateProperty, value);
            }
        }

        /// <summary>
        /// The icon is updated only once the template image exists, but the state is stored either
        /// way. A state set earlier therefore shows no icon until the next set.
        /// </summary>
        public SortState CurrentState
        {
            get
            {
                return currentState;
            }
            set
            {
                if (buttonImage != null)
                {
                    switch (value)
                    {
                        case SortState.Ascending:
                            // Alphabet mode uses letter icons. WithoutSort and any unlisted value
                            // fall to the default branch.
                            buttonImage.Source = ((SortButtonMode == SortImageMode.Default) ? WPFHelper.GetImage("AscendingSort_ico_svg") : WPFHelper.GetImage("SortLetter_active_accending"));
                            break;
                        case SortState.Descending:
                            buttonImage.Source = ((SortButtonMode == SortImageMode.Default) ? WPFHelper.GetImage("DescendingSort_ico_svg") : WPFHelper.GetImage("SortLetter_active_descending"));
                            break;
                        default:
                            buttonImage.Source = ((SortButtonMode == SortImageMode.Default) ? WPFHelper.GetImage("WithoutSort_ico_svg") : WPFHelper.GetImage("SortLetter_disabled"));
                            break;
                    }
                }
                currentState = value;
            }
        }

        public void SetDefaultState()
        {
            CurrentState = DefaultSortState;
        }

        private static void OnDefaultSortStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SortButton btn)
            {
                btn.SetDefaultState();
            }
        }

        /// <summary>
        /// Each click builds a separate SortOption for the event and for the command, and the event
        /// fires first. The command's Execute is called without consulting CanExecute.
        /// </summary>
        private void ButtonImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentState == SortState.WithoutSort)
            {
                CurrentState = SortState.Ascending;
            }
            else if (CurrentState == SortState.Ascending)
            {
                CurrentState = SortState.Descending;
            }
            else
            {
                CurrentState = SortState.WithoutSort;
            }
            this.OnSortStateChanged?.Invoke(new SortOption
            {
                Name = base.Name,
                SortState = CurrentState
            });
            if (SortStateChangedCommand != null)
            {
                SortStateChangedCommand?.Execute(new SortOption
                {
                    Name = base.Name,
                    SortState = CurrentState
                });
            }
        }
    }
}
