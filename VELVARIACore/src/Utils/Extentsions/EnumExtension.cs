/*
 * Turns enum values into display text. The general overload reads a DescriptionAttribute by
 * reflection, and two typed overloads return fixed Ukrainian labels for payment statuses and
 * payment orders.
 */
using VELVARIA.Core.Models;
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

namespace VELVARIA.Core.Utils.Extentsions
{
    public static class EnumExtension
    {
        /// <summary>
        /// Получение значения Description у Enum
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum value)
        {
            // The field is found by the name that ToString yields, so the value must be a declared
            // member of its enum for a matching field to exist.
            DescriptionAttribute attribute = value.GetType()
                .GetField(value.ToString())
                .GetCustomAttributes(false)
                .Where(a => a is DescriptionAttribute)
                .FirstOrDefault() as DescriptionAttribute;

            return attribute == null ? value.ToString() : attribute.Description;
        }

        /// <summary>
        /// For a variable typed as PaymentStatus, C# picks this overload over the Enum one, so
        /// attributes on PaymentStatus members are not read here. Statuses not listed yield an
        /// empty string, and cash and no-change payments share one label.
        /// </summary>
        public static string GetDescription(this PaymentStatus value)
        {
            switch (value)
            {
                case PaymentStatus.PayedWithCash:
                case PaymentStatus.PayedWithoutChange:
                    return "Готівкова";
                case PaymentStatus.PayedWithCard:
                    return "Безготівкова";
                case PaymentStatus.PayedCombined:
                    return "Готівкова/Безготівкова";
                case PaymentStatus.PayedPrepayment:
                    return "Передоплата (Інтернет-продаж)";
            }

            return string.Empty;
        }

        /// <summary>
        /// The same overload rule applies to PaymentOrder; unlisted values give an empty string.
        /// </summary>
        public static string GetDescription(this PaymentOrder value)
        {
            switch (value)
            {
                case PaymentOrder.Sales:
                    return "Продаж";
                case PaymentOrder.Prepayment:
                    return "Передоплата";
                case PaymentOrder.Afterpayment:
                    return "Післяплата";
                case PaymentOrder.InternetPayment:
                    return "Інтернет-продаж";
            }

            return String.Empty;
        }
    }
}
