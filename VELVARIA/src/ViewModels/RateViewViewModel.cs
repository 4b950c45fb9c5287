/*
 * Declares a view model that adds nothing to ViewModelBase.
 */
using VELVARIA.ViewModels;

namespace VELVARIA.ViewModels
    {
    public class RateViewViewModel : ViewModelBase
    {
    }
    }
