/*
 * Wraps a Rate for display in a selection list. Without a rate, ID stays null and Name stays
 * empty, so ToString gives an empty string.
 */
using VELVARIA.Core.Models;

namespace VELVARIA.ViewModels
{
    public class RateSelectionViewModel
    {
        private Rate model { get; set; }

        public string Name { get; set; } = string.Empty;
        public RateSelectionViewModel(Rate rate = null)
        {
            if (rate != null)
            {
                model = rate;
                this.ID = model.ID;
                this.Name = model.ToString();
            }
        }

        public long? ID { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
