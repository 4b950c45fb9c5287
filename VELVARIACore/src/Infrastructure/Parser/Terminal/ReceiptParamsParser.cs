/*
 * Copies the string key-value pairs reported by a payment terminal into a TerminalPaymentInfo,
 * converting each named entry to text, int, long, decimal or date. A missing key, an empty value
 * or text that fails to parse sets the matching field to null instead of raising an error. The
 * acquirer name is the only field with a default. The dictionary is given once to the constructor
 * and read again on each Parse call.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VELVARIA.Core.Infrastructure.Parser.Terminal
{
    class ReceiptParamsParser
    {
        private readonly Dictionary<string, string> terminalParams;

        internal ReceiptParamsParser(Dictionary<string, string> terminalParams)
        {
            this.terminalParams = terminalParams;
        }

        internal void Parse(TerminalPaymentInfo info)
        {
            // With no dictionary the info object is left untouched, so even the acquirer name
            // default below is not applied.
            if (terminalParams == null)
                return;

            var acquireName = Parse("acquireName");
            // An absent or empty acquirer name is replaced by a fixed default name.
            info.AcquireName = string.IsNullOrEmpty(acquireName) ? "Приват Банк" : acquireName;
            info.InvoiceNumber = ParseLong("invoiceNumber");
            info.TerminalID = Parse("terminalId");
            info.ApprovalCode = Parse("approvalCode");
            info.IssuerName = Parse("issuerName");
            info.RRN = Parse("rrn");
            info.PAN = Parse("pan");
            info.SignVerif = ParseInt("signVerif");
            info.Amount = ParseDecimal("amount");
            info.TransactionDate = ParseDateTime();
        }

        private string Parse(string name)
        {
            terminalParams.TryGetValue(name, out var result);
            // TryGetValue leaves result null for a missing key, and an empty string is also mapped
            // to null, so callers see a single form of "no value".
            return result == string.Empty ? null : result;
        }

        private int? ParseInt(string name)
        {
            int? result = null;
            if (!terminalParams.TryGetValue(name, out var value))
                return result;

            // No culture is passed, so the current culture applies; empty or non-numeric text
            // yields null.
            if (int.TryParse(value, out int parsedValue))
                result = parsedValue;

            return result;
        }

        private long? ParseLong(string name)
        {
            long? result = null;
            if (!terminalParams.TryGetValue(name, out var value))
                return result;

            if (long.TryParse(value, out long parsedValue))
                result = parsedValue;

            return result;
        }

        private decimal? ParseDecimal(string name)
        {
            decimal? result = null;
            if (!terminalParams.TryGetValue(name, out var value))
                return result;

            // Currency style with invariant culture accepts group separators and a dot as the
            // decimal point, e.g. "1,234.50" becomes 1234.50.
            if (decimal.TryParse(value, NumberStyles.Currency, CultureInfo.InvariantCulture, out decimal parsedValue))
                result = parsedValue;

            return result;
        }

        /// <summary>
        /// A non-empty "datetime" entry takes precedence; "date" and "time" are combined only when
        /// it is absent or empty, and with none of them the result is null.
        /// </summary>
        private DateTime? ParseDateTime()
        {
            DateTime? result = null;
            DateTime parsedDateTime = DateTime.MinValue;
            if (terminalParams.TryGetValue("datetime", out var datetime) && !string.IsNullOrEmpty(datetime))
            {
                // Four-digit year, then two digits each for month, day, 24-hour hour, minute and
                // second, with no separators.
                var format = "yyyyMMddHHmmss";
                DateTime.TryParseExact(
                    datetime,
                    new[] { format },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsedDateTime);
            }
            else if (terminalParams.TryGetValue("date", out datetime))
            {
                var date = datetime;
                // With no "time" entry the combined text ends in a bare space, matches neither
                // format below, and the result stays null.
                string time = string.Empty;
                if (terminalParams.TryGetValue("time", out datetime))
                    time = datetime;

                var newDatetime = date + " " + time;
                DateTime.TryParseExact(
                    newDatetime,
                    new[] { "dd.MM.yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsedDateTime);
            }
            else
                return result;

            // TryParseExact yields MinValue on failure, so MinValue serves as the "not parsed"
            // marker and is returned as null.
            if (parsedDateTime > DateTime.MinValue)
                result = parsedDateTime;

            return result;
        }
    }
}
