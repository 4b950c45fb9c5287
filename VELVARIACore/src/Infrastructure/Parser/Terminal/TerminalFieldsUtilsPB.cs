/*
 * Holds the key strings for fields of a card terminal response, plus one fixed acquirer name
 * value. Two keys, datetime and acquireName, are marked as dictionary entries that the bank does
 * not send.
 */
namespace VELVARIA.Core.Infrastructure.Parser.Terminal
{
    public static class FieldNames
    {
        public const string paramInvoiceNumber = "invoiceNumber";
        public const string paramTerminaId = "terminalId";
        public const string paramApprovalCode = "approvalCode";
        public const string paramIssuerName = "issuerName";
        public const string paramRRN = "rrn";
        public const string paramPAN = "pan";
        public const string paramSignVerif = "signVerif";
        public const string paramAmount = "amount";
        public const string paramDate = "date";
        public const string paramTime = "time";
        public const string paramDateTime = "datetime"; // словарный, не приходит от банка
        public const string paramAcquireName = "acquireName"; // словарный, не приходит от банка

    }

    public static class FieldValues
    {
        public const string AcqureNamePB = "Приват Банк";
    }
}
