/*
 * A Grid column definition with a bool Visible property that hides the column by coercion: Visible
 * false forces Width to 0 and MinWidth to 0.0, and Visible true lets both return to their
 * uncoerced values.
 */
namespace VELVARIA.Helpers.Behaviours;

using System.Windows;
using System.Windows.Controls;

#pragma warning disable CS8618
public class ColumnDefinitionExtended : ColumnDefinition
{
    public static DependencyProperty VisibleProperty;

    public bool Visible
    {
        get => (bool)GetValue(VisibleProperty);
        set => SetValue(VisibleProperty, value);
    }

    /// <summary>
    /// Adds coercion to the inherited Width and MinWidth for this type only, keeping defaults of 1*
    /// and 0.0.
    /// </summary>
    static ColumnDefinitionExtended()
    {
        VisibleProperty = DependencyProperty.Register("Visible", typeof(bool),
        typeof(ColumnDefinitionExtended), new PropertyMetadata(true, new PropertyChangedCallback(OnVisibleChanged)));

        WidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended),
            new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null,
            new CoerceValueCallback(CoerceWidth)));

        MinWidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended),
            new FrameworkPropertyMetadata(0.0, null, new CoerceValueCallback(CoerceMinWidth)));
    }

    public static void SetVisible(DependencyObject obj, bool nVisible) => obj.SetValue(VisibleProperty, nVisible);

    public static bool GetVisible(DependencyObject obj) => (bool)obj.GetValue(VisibleProperty);

    /// <summary>
    /// Width and MinWidth themselves have not changed, so coercion must be rerun here; otherwise
    /// the column keeps its old size.
    /// </summary>
    private static void OnVisibleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        obj.CoerceValue(WidthProperty);
        obj.CoerceValue(MinWidthProperty);
    }

    /// <summary>
    /// Passes the base value through while visible, so a Width of 2* set in XAML returns after
    /// hiding and showing.
    /// </summary>
    private static object CoerceWidth(DependencyObject obj, object nValue) => ((ColumnDefinitionExtended)obj).Visible == false ? new GridLength(0) : nValue;

    private static object CoerceMinWidth(DependencyObject obj, object nValue) => ((ColumnDefinitionExtended)obj).Visible == false ? 0.0 : nValue;
}
#pragma warning restore CS8618
