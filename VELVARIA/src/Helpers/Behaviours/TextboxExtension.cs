namespace VELVARIA.Helpers.Behaviours;

using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using VELVARIA.Helpers.ValueConverters;

/// <summary>
/// Extensions for <see cref="TextBox"/>, to separate from view logic.
/// </summary>
public static class TextBoxExtension
{
    /// <summary>
    /// Dependency property backing <see cref="GetSpaceless"/> and <see cref="SetSpaceless"/>.
    /// </summary>
    public static readonly DependencyProperty SpacelessProperty;

    /// <summary>
    /// Dependency property backing <see cref="GetSelectOnFocus"/> and <see cref="SetSelectOnFocus"/>.
    /// </summary>
    public static readonly DependencyProperty SelectOnFocusProperty;

    /// <summary>
    /// Dependency property backing <see cref="GetSelectOnLoad"/> and <see cref="SetSelectOnLoad"/>.
    /// </summary>
    public static readonly DependencyProperty SelectOnLoadProperty;

    /// <summary>
    /// Initializes static members of the <see cref="TextBoxExtension"/> class.
    /// </summary>
    static TextBoxExtension()
    {
        // register attached properties
        SpacelessProperty = DependencyProperty.RegisterAttached(
            "Spaceless",
            typeof(bool),
            typeof(TextBoxExtension),
            new FrameworkPropertyMetadata(false, new PropertyChangedCallback(SpacelessChanged)));

        SelectOnFocusProperty = DependencyProperty.RegisterAttached(
            "SelectOnFocus",
            typeof(bool),
            typeof(TextBoxExtension),
            new FrameworkPropertyMetadata(false, new PropertyChangedCallback(SelectOnFocusChanged)));

        SelectOnLoadProperty = DependencyProperty.RegisterAttached(
            "SelectOnLoad",
            typeof(bool),
            typeof(TextBoxExtension),
            new FrameworkPropertyMetadata(false, new PropertyChangedCallback(SelectOnLoadChanged)));
    }

    public static bool GetSpaceless(DependencyObject obj)
    {
        return (bool)obj.GetValue(SpacelessProperty);
    }

    public static void SetSpaceless(DependencyObject obj, bool value)
    {
        obj.SetValue(SpacelessProperty, value);
    }

    // catch spaces
    private static void SpacelessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Throws InvalidCastException if the property is attached to anything other than a
        // TextBox.
        var tb = (TextBox)d;
        if ((bool)e.NewValue)
        {
            tb.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(Spaceless_PreviewKeyDown);
            DataObject.AddPastingHandler(tb, Spaceless_Pasting);
        }
        else
        {
            // Removal matches because a delegate to the same static method compares equal, so a
            // fresh delegate unhooks the one added above.
            tb.PreviewKeyDown -= new System.Windows.Input.KeyEventHandler(Spaceless_PreviewKeyDown);
            DataObject.RemovePastingHandler(tb, Spaceless_Pasting);
        }
    }

    /// <summary>
    /// Blocks only the space key. Spaces arriving by paste are handled in Spaceless_Pasting.
    /// </summary>
    private static void Spaceless_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    private static void Spaceless_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            // get text that would result
            var input = (string)e.DataObject.GetData(typeof(string));

            // pasting happens before the textbox is updated, so we "fake" it
            var pasteResult = new DataObject();
            // Strips every whitespace run, not just spaces. Example: "12 34\t5\n" is pasted as
            // "12345".
            pasteResult.SetData(DataFormats.Text, Regex.Replace(input, @"\s+", string.Empty));

            // Replacing the DataObject makes the paste insert the cleaned text in place of the
            // clipboard text.
            e.DataObject = pasteResult;
        }
        else
        {
            // Non-text data cannot be cleaned, so the whole paste is cancelled.
            e.CancelCommand();
        }
    }

    // select all text on getting focus
    public static bool GetSelectOnFocus(DependencyObject obj)
    {
        return (bool)obj.GetValue(SelectOnFocusProperty);
    }

    public static void SetSelectOnFocus(DependencyObject obj, bool value)
    {
        obj.SetValue(SelectOnFocusProperty, value);
    }

    private static void SelectOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tb = (TextBox)d;
        if ((bool)e.NewValue)
        {
            tb.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(SelectOnFocus_GotKeyboardFocus);
            tb.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(SelectOnFocus_PreviewMouseLeftButtonDown);
        }
        else
        {
            tb.GotKeyboardFocus -= new System.Windows.Input.KeyboardFocusChangedEventHandler(SelectOnFocus_GotKeyboardFocus);
            tb.PreviewMouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(SelectOnFocus_PreviewMouseLeftButtonDown);
        }
    }

    private static void SelectOnFocus_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        ((TextBox)sender).SelectAll();
    }

    private static void SelectOnFocus_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // If the mouse was pressed by the user then move focus to the textbox and select everything.
        // If the mouse was pressed over the textbox then the code in the GotKeyboardFocus event won't
        // run since the textbox already had focus.
        var tb = (TextBox)sender;
        // Acts only while focus is outside the box. A click inside an already focused box places
        // the caret as usual.
        if (!tb.IsKeyboardFocusWithin)
        {
            tb.Focus();
            // Marking the click handled stops the mouse-down from placing the caret, which would
            // clear the selection GotKeyboardFocus just made.
            e.Handled = true;
        }
    }

    // select all text when the control is loaded
    public static bool GetSelectOnLoad(DependencyObject obj)
    {
        return (bool)obj.GetValue(SelectOnLoadProperty);
    }

    public static void SetSelectOnLoad(DependencyObject obj, bool value)
    {
        obj.SetValue(SelectOnLoadProperty, value);
    }

    private static void SelectOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tb = (TextBox)d;
        if ((bool)e.NewValue)
        {
            tb.Loaded += new System.Windows.RoutedEventHandler(SelectOnLoad_Loaded);
        }
        else
        {
            tb.Loaded -= new System.Windows.RoutedEventHandler(SelectOnLoad_Loaded);
        }
    }

    private static void SelectOnLoad_Loaded(object sender, RoutedEventArgs e)
    {
        var tb = (TextBox)sender;

        // update binding for text
        var bindingText = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
        // Refreshes Text from the source first, so the selection covers the current value. A box
        // without a binding skips this.
        bindingText?.UpdateTarget();

        tb.SelectAll();
    }
}
