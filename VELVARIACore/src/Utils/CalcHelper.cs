using System;
using System.Linq;

namespace VELVARIA.Core.Utils
{
    /// <summary>
    /// Помошник для расчетов
    /// </summary>
    public static class CalcHelper
    {
        /// <summary>
        /// Раздели equally the specified total and divider.
        /// </summary>
        /// <returns>The divide evenly.</returns>
        /// <param name="total">Total.</param>
        /// <param name="divider">Divider.</param>
        public static decimal[] DivideEvenly(decimal total, int divider)
        {
            // A divider of zero gives an empty array. A negative one throws when the array is
            // created.
            decimal[] result = new decimal[divider];

            int index = 0;
            while (divider > 0)
            {
                // Each part rounds what is left over the count still left, so rounding carries
                // into later parts and the parts always add up to total. Example: 10 by 3 gives 3,
                // then 7/2 = 3.5 rounds to even 4, then 3.
                var part = Math.Round(total / divider);
                total = total - part;
                result[index++] = part;
                divider--;
            }

            return result;
        }

        /// <summary>
        /// Рассчитываем общее значение через процент либо возвращем ноль.
        /// </summary>
        /// <returns>The sum from percents.</returns>
        /// <param name="totalSum">Общая сумма.</param>
        /// <param name="percents">Проценты.</param>
        public static decimal CalcSumFromPercents(decimal? totalSum, decimal? percents)
        {
            // A null total or zero total gives 0. A null percent counts as 0. Example: 20 percent
            // of 150 is 30.
            return (totalSum ?? 0) == 0 ? 0 : ((percents ?? 0) / 100 * (totalSum ?? 0)).Round2();
        }

        /// <summary>
        /// Рассчитывает процент от общей суммы, если общая сумма = ноль, то возвращает ноль.
        /// </summary>
        /// <param name="totalSum">Общая сумма.</param>
        /// <param name="sum">Сумма.</param>
        /// <returns>Процент из общей суммы</returns>
        public static decimal CalcPercentsFromSum(decimal? totalSum, decimal? sum)
        {
            // Example: sum 25 of total 200 is 12.5.
            return (totalSum ?? 0) == 0 ? 0 : ((sum ?? 0) / (totalSum ?? 0) * 100).Round2();
        }

        /// <summary>
        /// Рассчитывает процент от общей суммы без округления, если общая сумма = ноль то возвращает 0
        /// </summary>
        /// <param name="totalSum">Общая сумма.</param>
        /// <param name="sum">Сумма.</param>
        /// <returns>Процент из общей суммы</returns>
        public static decimal CalcPercentsFromSumWithoutRounding(decimal totalSum, decimal sum)
        {
            return totalSum == 0 ? 0 : (sum / totalSum) * 100;
        }

        /// <summary>
        /// Decimal'а с регулировкой до нужной суммы
        /// </summary>
        /// <param name="decimals">Долей, которые необходимо привести к сумме.</param>
        /// <param name="sum">Сумма, к которой необходимо привести.</param>
        /// <returns>The patrition sum across decimals.</returns>
        public static decimal[] PatritionSumAcrossDecimals(decimal[] decimals, decimal sum)
        {
            if (decimals == null)
            {
                throw new ArgumentNullException("decimals");
            }

            // Scale factor as a percent: target sum over the total of all shares. Example: {30,
            // 70} with sum 50 gives 50, then 15 and 35. Shares that add to zero give all zeros.
            var percents = CalcPercentsFromSum(decimals.Sum(), sum);
            var result = new decimal[decimals.Length];
            var total = 0.0M;

            // Считаем долю от указанной суммы
            // сумма от указанной доли
            for (int j = 0; j < decimals.Length; j++)
            {
                result[j] = CalcSumFromPercents(decimals[j], percents);
                total += result[j];
            }

            // Если сумма не соотвествует указанной,
            // проходим по всем суммам и пытаемся
            // выровнять так, чтобы общая сумма была равна
            // заданной сумме.
            if (total != sum)
            {
                decimal leftSum;
                leftSum = 0M;
                leftSum = sum - total;

                for (int j = 0; j < result.Length; j++)
                {
                    var variant = result[j] + leftSum;

                    if (variant <= decimals[j] && variant >= 0)
                    {
                        result[j] = variant;
                        break;
                    }
                }
            }

            return result;
        }
    }
}
