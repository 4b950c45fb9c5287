/*
 * Code-behind for a WPF user control about opening a new shift, whose constructor builds the
 * XAML-defined tree. It declares key-down, text-changed, lost-focus and click handlers for
 * EdCertPathToken and BtnGetCertPathToken. These handlers are presumably attached in the markup,
 * since the constructor attaches none. Each one runs its own body with no shared state in the
 * class.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.MainHelpers;
using VELVARIA.UC.ReportControls;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Path = System.IO.Path;
using System.IO;
using DataTable = System.Data.DataTable;

namespace VELVARIA.UC.GOandRRO
{
    /// <summary>
    /// Interaction logic for UCOpenNewShift.xaml
    /// </summary>
    public partial class UCOpenNewShift : UserControl
    {
        public UCOpenNewShift()
        {
            // Must run first, because it creates the named elements the handlers would touch.
            InitializeComponent();
        }

        private void EdCertPathToken_KeyDown(object sender, KeyEventArgs e)
        {
           
        }

        private void EdCertPathToken_TextChanged(object sender, TextChangedEventArgs e)
        {
            
                    
        }

        private void EdCertPathToken_LostFocus(object sender, RoutedEventArgs e)
        {
            
        }

        private void BtnGetCertPathToken_Click(object sender, RoutedEventArgs e)
        {
           
        }
    }
}
