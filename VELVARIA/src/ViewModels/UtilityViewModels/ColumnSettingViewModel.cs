/*
 * Wraps a stored ColumnSetting for display. Name, Visible and Width read from and write to the
 * underlying model, while DisplayName, AlwaysVisible and GridPanel exist only in this wrapper.
 * GridController reads Model to write the settings back into its storage.
 */
namespace VELVARIA.ViewModels.UtilityViewModels
{
    using VELVARIA.Core.Infrastructure.LocalStorage;
    using System.Windows.Controls;

    public class ColumnSettingViewModel : ViewModelBase
    {
        private ColumnSetting model;

        public ColumnSettingViewModel(ColumnSetting model)
        {
            this.model = model;
        }

        public string Name
        {
            get
            {
                return model.Name;
            }
        }

        public string DisplayName { get; set; }

        public bool AlwaysVisible { get; set; }

        public Grid GridPanel { get; set; }

        public ColumnSetting Model { get { return model; } }

        public bool Visible
        {
            get 
            { 
                return model.Visible; 
            }
            set
            {
                // Change notification fires only when the value actually differs. Width, by
                // contrast, updates the model without notifying.
                if(model.Visible !=  value)
                {
                    model.Visible = value;
                    OnPropertyChanged(nameof(Visible));
                }
            }
        }

        public double Width
        {
            get
            {
                return model.Width;
            }
            set
            {
                model.Width = value;
            }
        }

        /// <summary>
        /// The text shown when the wrapper is rendered as a plain item; it is null until
        /// DisplayName is set.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
