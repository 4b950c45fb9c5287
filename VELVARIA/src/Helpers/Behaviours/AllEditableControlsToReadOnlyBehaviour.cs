/*
 * Declares an attached bool EditDisabled property whose change handler passes the element and the
 * new value to WPFHelper.MakeAllEditableControlsReadonly.
 */
namespace VELVARIA.Helpers.Behaviours;

using System.Windows;

public class AllEditableControlsToReadOnlyBehaviour
{
    public static readonly DependencyProperty EditDisabledProperty = DependencyProperty.RegisterAttached(
        "EditDisabled",
        typeof(bool),
        typeof(Window),
        new PropertyMetadata(false, OnEditDisabledChanged));

    public static bool GetEditDisabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(EditDisabledProperty);
    }

    public static void SetEditDisabled(DependencyObject obj, bool value)
    {
        obj.SetValue(EditDisabledProperty, value);
    }

    /// <summary>
    /// Runs only when the value actually changes, so setting false on an element still at the
    /// default false makes no call.
    /// </summary>
    private static void OnEditDisabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        WPFHelper.MakeAllEditableControlsReadonly(d, (bool)e.NewValue);
    }
}
