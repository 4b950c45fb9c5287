/*
 * Declares a view model with an empty constructor and no members of its own.
 */
namespace VELVARIA.ViewModels.GOandRRO
{
    public class ListOfShopsViewModel : ViewModelBase
    {
        public ListOfShopsViewModel()
        {
        }
    }
}
