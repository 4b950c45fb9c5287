/*
 * Pairs a receipt position with a quantity; setting Goods copies its QuantityToEnter and raises
 * Quantity's change notice.
 */
namespace VELVARIA.ViewModels
{
    public class MostPopularGood : ViewModelBase
    {
        private ReceiptPositionViewModel goods;
        public ReceiptPositionViewModel Goods
        {
            get => goods;
            set
            {
                SetField(ref goods, value);
                Quantity = value.QuantityToEnter;
                OnPropertyChanged(nameof(Quantity));
            }
        }

        public decimal Quantity { get; set; }
    }
}
