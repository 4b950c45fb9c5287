/*
 * Collects the discount-related sums of one operation into named parts. It exposes their total, a
 * total with the sign adjusted for direction, and the discount type and amount, which keep their
 * own values only while a single part is present.
 */
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.Models.Domain.Discounts
{
	public class DiscountContainer
	{
		public enum DiscountPart
		{
			Discount,
			LeftToPay,
			AlreadyPayed,
		}

		private readonly bool direction;

		private readonly DiscountType type;
		private readonly decimal? percent;

		private Dictionary<DiscountPart, decimal> discounts = new Dictionary<DiscountPart, decimal>();

		public DiscountContainer(Operation sale)
		{
			// A missing direction counts as true, which keeps TotalWithDirection positive.
			direction = sale.PwnDir ?? true; // Цен.напр. скидки операции

			if (sale.DiscountSum.HasValue)
				discounts.Add(DiscountPart.Discount, sale.DiscountSum.Value);

			bool includePartPayAddSums;
			// Part-pay receipts keep only the plain discount. A null answer counts as not
			// part-pay, so the left-to-pay and already-paid sums are then included.
			if ((sale.IsPartPayReceipt() ?? false))
				includePartPayAddSums = false;
			else
				includePartPayAddSums = true;
			
			if (sale.LeftToPay.HasValue && includePartPayAddSums)
				discounts.Add(DiscountPart.LeftToPay, sale.LeftToPay.Value);

			if (sale.AlreadyPayed.HasValue && includePartPayAddSums)
				discounts.Add(DiscountPart.AlreadyPayed, sale.AlreadyPayed.Value);

			if (AnyDiscount)
			{
				// Type and percent are read only when at least one part was added. Otherwise Type
				// stays at the enum default and Percent at null.
				if (sale.ActualDiscountType.HasValue)
					type = sale.ActualDiscountType.Value;
				percent = sale.ActualDiscountAmount;
			}
		}

		/// <summary>
		/// Набор скидок по компонентам
		/// </summary>
		public decimal this[DiscountPart part]
		{
			get
			{
				discounts.TryGetValue(part, out var res);
				return res;
			}
		}

		public bool AnyDiscount => discounts.Any();

		/// <summary>
		/// Набор скидок без указания направления 
		/// </summary>
		public decimal Total => discounts.Sum(kv => kv.Value);

		public decimal TotalWithDirection
		{
			get
			{
				var total = Total;
				if (!direction && total != decimal.Zero)
					return -total;
				return total;
			}
		}

		public DiscountType Type
		{
			get
			{
				// With several parts, for example Discount 10 and LeftToPay 5, no single type or
				// percent describes the combined 15, so Type reports Sum and Percent returns null.
				if (discounts.Count > 1)
					return DiscountType.Sum;
				return type;
			}
		}
		/// <summary>
		/// Процент скидки / суммы скидки
		/// </summary>
		public decimal? Percent
		{
			get
			{
				if (discounts.Count > 1)
					return null;
				return percent;
			}
		}
	}
}
