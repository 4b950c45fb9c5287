/*
 * Holds one excise stamp barcode as an editable, bindable value, together with UI state for its
 * add and delete buttons and its read-only mode. JsonIgnore keeps that UI state out of serialized
 * output, so only Stamp is written. The Stamp setter upper-cases accepted text and refuses overly
 * long codes with a message box instead of storing them.
 */
using Newtonsoft.Json;
using VELVARIA.Helpers.Commands;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace VELVARIA.ViewModels.Common
{
    public class ExciseStampViewModel : ViewModelBase
    {
        /// <summary>
        /// Collection handed in by the creator; the Stamp setter only checks it for null, so with a
        /// null collection the length limit is not applied.
        /// </summary>
        private ObservableCollection<ExciseStampViewModel> existingStamps { get; }

        string stamp = string.Empty;
        private bool isReadonly;
        private bool isDeleteBtnVisible = true;
        private bool isAddBtnVisible = true;

        public ExciseStampViewModel(ObservableCollection<ExciseStampViewModel> existingStamps)
        {
            this.existingStamps = existingStamps;
        }

        [JsonIgnore]
        public bool IsAddBtnVisible
        {
            get => isAddBtnVisible;
            set => SetField(ref isAddBtnVisible, value);
        }

        [JsonIgnore] 
        public bool IsDeleteBtnVisible
        {
            get => isDeleteBtnVisible;
            set => SetField(ref isDeleteBtnVisible, value);
        }

        [JsonIgnore]
        public bool IsReadonly
        {
            get => isReadonly;
            set => SetField(ref isReadonly, value);
        }

        [JsonIgnore]
        public ICommand RemoveExciseCommand { get; set; }

        [JsonIgnore]
        public ICommand AddNewExciseCommand { get; set; }

        public string Stamp
        {
            get => stamp;
            set
            {
                // A value is refused only when it is not blank, existingStamps is set and it is
                // longer than 64 characters; the old stamp is then kept, so a 65-character entry
                // leaves Stamp as it was.
                if (!string.IsNullOrWhiteSpace(value) &&
                    existingStamps != null &&
                    value != " " &&
                    value.Length > 64)
                {
                    LANLARELMessageBox.Show("Значення штрих-коду акцизної марки не може перевищувати 64 символи");
                    return;
                }
                // Accepted text is stored upper-cased, so an input of "abc1" is kept and shown as
                // "ABC1".
                SetField(ref stamp, value.ToUpper());
            }
        }

        public override string ToString()
        {
            return Stamp;
        }
    }
}
