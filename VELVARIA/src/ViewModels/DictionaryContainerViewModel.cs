/*
 * Wraps any IVELVARIADictionary in a dialog whose OK action checks that a record is selected.
 * SelectRecord shows the dictionary's own warning text and returns false when nothing is selected;
 * otherwise it returns true.
 */
using VELVARIA.Core.Models;

namespace VELVARIA.ViewModels
{
    public class DictionaryContainerViewModel : DialogViewModelBase
    {
        public DictionaryContainerViewModel(IVELVARIADictionary _VELVARIADictionary)
        {
            okAction = SelectRecord;
            VELVARIADictionary = _VELVARIADictionary;
        }

        public IVELVARIADictionary VELVARIADictionary
        {
            get;
        }

        private bool SelectRecord()
        {
            if (!VELVARIADictionary.RecordSelected)
            {
                LANLARELMessageBox.ShowOK(VELVARIADictionary.NotSelectedText, System.Windows.MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }
    }
}
