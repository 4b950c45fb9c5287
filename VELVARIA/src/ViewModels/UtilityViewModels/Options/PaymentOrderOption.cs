/*
 * Builds the PaymentOrder choices offered to the user; each label is the order's description
 * unless a text is passed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils.Extentsions;

namespace VELVARIA.ViewModels.UtilityViewModels.Options
{
	public class PaymentOrderOption : OptionViewModel<PaymentOrder>
	{
		public PaymentOrderOption(PaymentOrder option) : base(option) { }
		public PaymentOrderOption(PaymentOrder option, string text) : base(option, text) { }
		public PaymentOrderOption(PaymentOrder option, string text, string subText) : base(option, text, subText) { }

		protected override string GetDefaultText()
			=> Option.GetDescription();

		public static ObservableCollection<PaymentOrderOption> GetOptions(IEnumerable<PaymentOrder> allowedOrders, PaymentOrder currentOrder)
		{
			// Sales is always offered and always comes first.
			var options = new ObservableCollection<PaymentOrderOption> {
				new PaymentOrderOption(PaymentOrder.Sales)
			};

			var optionalOrders = new[] {
				new PaymentOrderOption(PaymentOrder.Prepayment),
				new PaymentOrderOption(PaymentOrder.Afterpayment),
				new PaymentOrderOption(PaymentOrder.InternetPayment, PaymentOrder.InternetPayment.GetDescription(), "По даним операціям не збільшується сума готівки в касі")
			};

			// Each optional order, in this fixed sequence, is added if it is the current order or
			// appears in allowedOrders; e.g. allowed {Afterpayment} with current Prepayment gives
			// Sales, Prepayment, Afterpayment.
			for (int i = 0; i < optionalOrders.Length; i++)
			{
				var option = optionalOrders[i];
				if (option.Option == currentOrder || allowedOrders.Any(o => o == option.Option))
					options.Add(option);
			}

			return options;
		}

		/// <summary>
		/// Filter list holding every order, led by an entry with -1 cast to PaymentOrder; its
		/// explicit "Всі" text means GetDescription is never called on that value.
		/// </summary>
		public static ObservableCollection<PaymentOrderOption> GetFilterOptions()
			=> new ObservableCollection<PaymentOrderOption> {
				new PaymentOrderOption((PaymentOrder)(-1), "Всі"),
				new PaymentOrderOption(PaymentOrder.Sales),
				new PaymentOrderOption(PaymentOrder.Prepayment),
				new PaymentOrderOption(PaymentOrder.Afterpayment),
				new PaymentOrderOption(PaymentOrder.InternetPayment)
			};
	}
}
