/*
 * Adds a public SetValueHundler Action<object> field to SearchViewModel and passes the filter
 * callback straight to the base constructor.
 */
using System.Collections;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace VELVARIA.Helpers.UI.ViewModels
{
    public class AutoCompleteViewModel : SearchViewModel
    {
        public System.Action<object> SetValueHundler;
        public AutoCompleteViewModel(System.Func<string, Task<IEnumerable>> filterCallback) : base(filterCallback) { }
    }
}
