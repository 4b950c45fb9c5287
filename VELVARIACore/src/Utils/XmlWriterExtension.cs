using System;
using System.Globalization;
using System.Xml;

namespace VELVARIA.Core.Utils
{
    /// <summary>
    /// Element writers for the fiscal documents (receipt, Z report). Values are written in the
    /// invariant culture; a null value writes no element at all, so a document read back gives
    /// null for it again.
    /// </summary>
    public static class XmlWriterExtension
    {
        /// <summary>
        /// &lt;name&gt;value&lt;/name&gt;; an empty string gives an empty element, null gives none.
        /// </summary>
        public static void WriteElement(this XmlWriter writer, string name, object value)
        {
            if (value == null)
                return;
            string text;
            if (value is bool b)
                text = XmlConvert.ToString(b);
            else if (value is IFormattable f)
                text = f.ToString(null, CultureInfo.InvariantCulture);
            else
                text = value.ToString();
            writer.WriteElementString(name, text);
        }

        /// <summary>
        /// Like WriteElement, but an empty string is left out too (optional elements).
        /// </summary>
        public static void WriteElementNN(this XmlWriter writer, string name, object value)
        {
            if (value is string s && s.Length == 0)
                return;
            writer.WriteElement(name, value);
        }

        /// <summary>
        /// A sum with two decimals, e.g. 15.5 gives "15.50".
        /// </summary>
        public static void WriteElementD2(this XmlWriter writer, string name, decimal value)
        {
            writer.WriteElementString(name, value.ToD2());
        }

        public static void WriteElementD2NN(this XmlWriter writer, string name, decimal? value)
        {
            if (value.HasValue)
                writer.WriteElementD2(name, value.Value);
        }

        /// <summary>
        /// A quantity with three decimals, e.g. 1.5 gives "1.500".
        /// </summary>
        public static void WriteElementD3NN(this XmlWriter writer, string name, decimal? value)
        {
            if (value.HasValue)
                writer.WriteElementString(name, value.Value.ToString("#0.000", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The enum member's number, e.g. PaymentOrder.Prepayment as "1"; null writes nothing.
        /// </summary>
        public static void WriteElementEnum(this XmlWriter writer, string name, Enum value)
        {
            if (value != null)
                writer.WriteElementString(name, value.ToString("D"));
        }
    }
}
