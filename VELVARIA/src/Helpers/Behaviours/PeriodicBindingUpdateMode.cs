/*
 * Names two binding-update directions: UpdateTarget (0) pushes a value from source to target, and
 * UpdateSource (1) writes it back, matching WPF's BindingExpression methods of the same names.
 */
using Microsoft.Xaml.Behaviors;
using PdfSharp.Pdf.Security;
using VELVARIA.Core.Models.Base;
using VELVARIA.ViewModels;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using VELVARIA.Helpers;
using System.Windows.Controls.Primitives;
using WpfAnimatedGif;

namespace VELVARIA.Helpers.Behaviours
{
    public enum PeriodicBindingUpdateMode
    {
        UpdateTarget,
        UpdateSource,
    }
}
