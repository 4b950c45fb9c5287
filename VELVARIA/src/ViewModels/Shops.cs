/*
 * A named list of shop cards that adds nothing to List<ShopItemViewModel>.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace VELVARIA.ViewModels
{
    public class Shops : List<ShopItemViewModel>
    {
        public Shops():base()
        {

        }
    }
}
