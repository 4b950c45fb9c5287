/*
 * Code-behind for a WPF user control that only builds its XAML-defined visual tree in the
 * constructor. All behaviour beyond that comes from the markup and its bindings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.MainHelpers;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Security;
using VELVARIA.UC.ReportControls; 

namespace VELVARIA.UC.GOandRRO
{
    /// <summary>
    /// Interaction logic for UCCreateNewRRO.xaml
    /// </summary>
    public partial class UCCreateNewRRO : UserControl
    {
        /// <summary>
        /// Public parameterless constructor, so the control can be created from XAML or code.
        /// </summary>
        public UCCreateNewRRO()
        {
            InitializeComponent();
        }
    }
}
