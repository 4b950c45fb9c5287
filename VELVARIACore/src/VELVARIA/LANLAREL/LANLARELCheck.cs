/*
 * Holds one document (a receipt, a shift opening or closing, or the start or end of an offline
 * session) with its header, totals, payments, taxes and line items, and converts it to and from
 * CHECK XML bytes in code page 1251. WriteXml writes the properties in a fixed element order and
 * stops after the header for shift, offline and storno documents. ReadXml parses such bytes into a
 * new instance and leaves defaults where most optional values are missing or do not parse. Values
 * with no element of their own travel inside XML comments: payment status, payment order, parent
 * links, and each row's left-to-pay and already-paid sums. CreateXML builds those comment
 * fragments, and ParseXMLComment, ParseComment and ParseDescription read them back.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Models = VELVARIA.Core.Models;

namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Derives from NotifyPropertyChangedUtils, whose SetField backs OrderNum, OrderTaxNum and
    /// TotalSum; the other properties are plain auto-properties.
    /// </summary>
    public class LANLARELCheck : NotifyPropertyChangedUtils
    {
        Receipt Receipt;

        /// <summary>
        /// Every instance starts with format version 1, which WriteXml writes as VER. The other
        /// constructors chain here, and ReadXml builds its result through this constructor too.
        /// </summary>
        public LANLARELCheck() { Ver = 1; }
        public LANLARELCheck(Receipt receipt) : this() { Receipt = receipt; }

        /// <summary>
        /// Header fields come from the tax object and the register, and the cashier name comes from
        /// LANLARELApi.
        /// </summary>
        public LANLARELCheck(LANLARELDocumentClass docClass, LANLARELCheckDocumentType docType, LANLARELCheckDocumentSubType docSubType, TaxObjectItem taxItem, TransactionsRegistrarItem rro) : this()
        {
            DocClass = docClass;
            DocType = docType;
            DocSubType = docSubType;
            Tin = taxItem.Tin;
            Ipn = taxItem.Ipn;
            OrgName = taxItem.OrgName;
            PointName = taxItem.Name;
            PointAddr = taxItem.Address;
            // NumLocal becomes the CASHDESKNUM value and NumFiscal the CASHREGISTERNUM value. Uid,
            // OrderDate, OrderNum and the row lists keep their defaults, and WriteXml writes
            // whatever they hold when it runs.
            CashDeskNum = rro.NumLocal;
            CashRegisterNum = rro.NumFiscal;
            // The cashier is taken once, at construction, so a later change in LANLARELApi does
            // not reach an instance that already exists.
            Cashier = LANLARELApi.GetCashier();
        }

        /// <summary>
        /// WriteByteArray sets this to the bytes it has just produced. ReadXml takes its input as a
        /// parameter and never reads or sets this property.
        /// </summary>
        public byte[] XML { get; set; }
        /// <summary>
        /// ReadXml copies the parsed UID into both this property and Uid, so a document read back
        /// has the two equal.
        /// </summary>
        public Guid DBId { get; set; }
        public Guid ShiftId { get; set; }
        public LANLARELDocumentClass DocClass { get; set; }
        public LANLARELCheckDocumentType DocType { get; set; }
        public LANLARELCheckDocumentSubType DocSubType { get; set; }
        /// <summary>
        /// A PartPayType greater than zero makes WriteXml write the PARTPAY elements in CHECKTOTAL
        /// and a PARTPAYSUM in each row, and leave payment order and parent links out of the
        /// service comment. In ReadXml it lets PARTPAYSUM replace the total. A null type fails the
        /// greater-than test, so it behaves like zero.
        /// </summary>
        public uint? PartPayType { get; set; }
        public decimal? PartPaySum { get; set; }
        public decimal? PartPayPercent { get; set; }
        [LANLARELMaxLength(128)] public string PartPayOrdPrePayNum { get; set; }

        /// <summary>
        /// The title is chosen from DocType and, for sales, from DocSubType. A sale with
        /// AdditionalDeposit or with an unlisted subtype gets the same title as an ordinary goods
        /// receipt. A DocType not listed here yields null.
        /// </summary>
        public string DocTypeName
        {
            get
            {
                switch (DocType)
                {
                    case LANLARELCheckDocumentType.SaleGoods:
                        switch (DocSubType)
                        {
                            case LANLARELCheckDocumentSubType.CheckGoods: return "Фіскальний чек";
                            case LANLARELCheckDocumentSubType.CheckReturn: return "Видатковий чек";
                            case LANLARELCheckDocumentSubType.ServiceDeposit: return "Службове внесення";
                            case LANLARELCheckDocumentSubType.AdditionalDeposit: return "Фіскальний чек";
                            case LANLARELCheckDocumentSubType.ServiceIssue: return "Службова видача";
                            case LANLARELCheckDocumentSubType.CheckStorno: return "Сторно";
                        }
                        return "Фіскальний чек";
                    case LANLARELCheckDocumentType.OpenShift: return "Відкриття зміни";
                    case LANLARELCheckDocumentType.CloseShift: return "Закриття зміни";
                    case LANLARELCheckDocumentType.OfflineBegin: return "Початок офлайн сесії";
                    case LANLARELCheckDocumentType.OfflineEnd: return "Завершення офлайн сесії";
                }
                return null;
            }
        }

        // --------------------------------------------------------
        // ОПИС ШАПКИ ЧЕКА
        // --------------------------------------------------------
        // Версія формату з якої сформовано документ
        public int Ver { get; set; }
        // Унікальний ідентифікатор документа
        public Guid Uid { get; set; } // PK
        // Податковий номер платника, від імені якого подаються дані, або особи, що провадить розрахункові операції (10 цифр)
        [LANLARELMaxLength(10)] public string Tin { get; set; }
        // Індивідуальний податковий номер суб’єкта господарювання, від імені якого подаються дані
        [LANLARELMaxLength(12)] public string Ipn { get; set; }
        // Найменування (П.І.Б.) суб’єкта господарювання, від імені якого подаються дані    
        [LANLARELMaxLength(256)] public string OrgName { get; set; }
        // Найменування об’єкта
        [LANLARELMaxLength(256)] public string PointName { get; set; }
        // Точна адреса об’єкта
        [LANLARELMaxLength(256)] public string PointAddr { get; set; }
        // Дата події
        public DateTime OrderDate { get; set; }
        // Порядковий номер розрахункової операції повернення за місяць, у разі сторно - номер операції, що сторнується
        public string OrderRetNum { get; set; }
        // Порядковий номер розрахункової операції сторно за місяць, у разі сторно - номер операції, що сторнується
        public string OrderStorNum { get; set; }
        // Результат доставки на сервер
        public bool Sent { get; set; }
        // Ознака формування документа в офлайні
        public bool Offline { get; set; }
        // Локальні або віддалені джерела документа
        public DocumentSource Source { get; set; }
        // Для офлайн-чека хеш попереднього офлайн документа
        public string PrevDocHash { get; set; }
        // Тестовий режим
        public bool TestMode { get; set; }
        // Устанавливается для режима ONLINE, если документ выпущен в результате перехода с режима OFFLINE
        public long? OFLSID { get; set; }

        // --------------------------------------------------------
        // ОПИС ПІДВАЛУ ЧЕКА
        // --------------------------------------------------------
        // Порядковий номер чека відповідно до книги обліку розрахункових операцій
        long _OrderNum;
        /// <summary>
        /// Assignment goes through SetField from the base class, as it does for OrderTaxNum and
        /// TotalSum, unlike the plain auto-properties around them.
        /// </summary>
        public long OrderNum { get { return _OrderNum; } set { SetField(ref _OrderNum, value); } }

        String _OrderTaxNum;
        // Порядковий номер розрахункової операції за зміну (для ПРРО та ПТ одного номера)
        public String OrderTaxNum { get { return _OrderTaxNum; } set { SetField(ref _OrderTaxNum, value); } }
        // Номер замовлення який використовується при передоплаті (що прийшов від покупця)
        public string PrePayOrderNum { get; set; }
        // Довільний коментар до фіскального чека, котрий містить потрібну інформацію 
        public string Comment { get; set; }
        // Номер касового апарату (фіктивний, ПТ)
        public long CashDeskNum { get; set; }
        // Фіскальний номер ПРРО (реальний)
        public long CashRegisterNum { get; set; }
        // Ознака необхідності реєстрації фіскального чеку в офлайн режимі на ПРРО
        public bool RevokeLastOnlineDoc { get; set; }
        // ПІБ особи, що провела операцію з використанням ПРРО або ПТ (не обов’язкове до заповнення)
        [LANLARELMaxLength(128)] public string Cashier { get; set; }
        // Ідентифікаційний номер сертифікату усіх підписувачів чеку
        public string SubjectKeyID { get; set; }
        // Загальна сума чека 
        decimal _TotalSum;
        /// <summary>
        /// ReadXml first fills this from CHECKTOTAL/SUM and then replaces it with PartPaySum when
        /// PartPayType is above zero.
        /// </summary>
        public decimal TotalSum { get { return _TotalSum; } set { SetField(ref _TotalSum, value); } }
        // Статус оплати при передоплаті чи післяплаті 
        public PaymentStatus? PaymentStatus { get; set; }
        // Ознака того, що чек є передоплатою чи післяплатою
        public PaymentOrder? PaymentOrder { get; set; }
        // UID документу
        public Guid? ParentID { get; set; }
        // Фіскальний номер чека за допомогою якого було здійснено оплату в касі інтернет-магазину
        public string ParentFiscalNumber { get; set; }
        // Фіскальний номер реєстратора розрахункових операцій чека, який було повернуто
        public string ParentRROFiscalNumber { get; set; }
        // Загальна сума операцій з віднесення вартості повернення покупцю матеріальних цінностей, наданих ним під заставу (ломбардна операція)
        public decimal? PwnSumIssued { get; set; }
        // Загальна сума операцій з віднесення вартості прийняття від покупця матеріальних цінностей під заставу (ломбардна операція)
        public decimal? PwnSumReceived { get; set; }
        // Загальна сума безподаткових товарів в чеку
        public decimal NoTaxSum { get; set; }
        // Загальна сума знижок по чеку
        public decimal? DiscountSum { get; set; }
        // Сума округлення чека (якщо є округлення в меншу сторону)
        public decimal? Subcheck { get; set; }
        // Сума округлення чека (якщо є округлення в більшу сторону)
        public decimal? RoundSum { get; set; }
        // Сума округлення чека (для транзакційних операцій)
        public decimal? NonRoundSum { get; set; }

        // --------------------------------------------------------
        // РОЗКЛАД ОПЛАТ
        // --------------------------------------------------------
        public List<LANLARELCheckPay> Pays { get; set; }

        // --------------------------------------------------------
        // РОЗКЛАД ПОДАТКІВ
        // --------------------------------------------------------
        public List<LANLARELCheckTax> Taxes { get; set; }

        // --------------------------------------------------------
        // ОПИС ПОЗИЦІЙ ЧЕКА
        // --------------------------------------------------------
        public List<LANLARELCheckBody> Bodies { get; set; }

        // --------------------------------------------------------
        // РОЗКЛАД ЗНИЖОК
        // --------------------------------------------------------
        public List<Discount> Discounts { get; set; }

        // -------------------------------
        // Конвертер хмл, для передачи на ПРРО
        // -------------------------------
        public LANLARELCheck ReadXml(byte[] checkDataXML)
        {
            // Parses into a new instance and leaves this one unchanged. This instance only
            // supplies cultureEnUS and the fallback comment prefixes. Null input returns null
            // before any parsing.
            if (checkDataXML == null) return null;

            // With no resolver, DTDs and external entities named by the input are not fetched.
            // Malformed XML makes Load throw, and nothing in this method catches that.
            var xmlDoc = new XmlDocument { XmlResolver = null };
            using (var input = new MemoryStream(checkDataXML))
            {
                xmlDoc.Load(input);
            }

            long orderNum = 0;
            decimal val;

            var check = new LANLARELCheck();

            // SaleGoods is kept when DOCTYPE is missing or Enum.Parse rejects it, because the
            // empty catch swallows those failures. Enum.Parse also accepts the numeric form that
            // WriteXml writes, such as "0", even for a number that names no member.
            check.DocType = LANLARELCheckDocumentType.SaleGoods;
            try
            {
                string docType = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/DOCTYPE");
                check.DocType = (LANLARELCheckDocumentType)Enum.Parse(typeof(LANLARELCheckDocumentType), docType ?? "");
            }
            catch { }

            int subType;
            // The integer is cast without checking that it names a subtype. A missing or
            // non-numeric DOCSUBTYPE leaves the default.
            if (Int32.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/DOCSUBTYPE"), out subType))
                check.DocSubType = (LANLARELCheckDocumentSubType)subType;

            // Text fields are copied exactly as GetXmlNodeVal returns them; ReadXml makes no check
            // against the LANLARELMaxLength limits.
            check.Tin = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/TIN");
            Guid uid;
            // UID is read from the node's first child text. If that text is not a Guid, both Uid
            // and DBId stay Guid.Empty.
            var xmlUidNode = xmlDoc.SelectSingleNode("/CHECK/CHECKHEAD/UID");
            if (Guid.TryParse(xmlUidNode?.FirstChild?.Value, out uid))
                check.Uid = check.DBId = uid;
            check.Ipn = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/IPN");
            check.OrgName = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/ORGNM");
            check.PointName = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/POINTNM");
            check.PointAddr = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/POINTADDR");
            string orderTime = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/ORDERTIME");
            // Unlike most fields, ORDERDATE and ORDERTIME go through ParseExact. It throws when
            // either is absent or not in ddMMyyyy and HHmmss form, and that exception leaves
            // ReadXml. These are the formats WriteXml uses; ORDERTIME "140709", for example,
            // becomes 14:07:09.
            var parseD = DateTime.ParseExact(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/ORDERDATE"), "ddMMyyyy", CultureInfo.InvariantCulture).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            var separator = " ";
            var parseT = DateTime.ParseExact(orderTime, "HHmmss", CultureInfo.InvariantCulture);
            DateTime orderDate;
            // The date and time are joined as "dd-MM-yyyy HH:mm:ss" and parsed back in that exact
            // form, whatever the machine's culture.
            if (DateTime.TryParseExact(parseD + separator + parseT.ToString(format: "HH:mm:ss", provider: CultureInfo.InvariantCulture), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out orderDate))
                check.OrderDate = orderDate;
            // The value goes through the SetField-backed property. An unparseable ORDERNUM leaves
            // 0.
            if (Int64.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/ORDERNUM"), out orderNum))
                check.OrderNum = orderNum;
            check.PrevDocHash = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/PREVDOCHASH");

            bool tmode;
            string testMode = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/TESTING");
            // TESTING must be a string that bool.TryParse accepts, such as "true" or "False";
            // anything else leaves TestMode false.
            if (!string.IsNullOrEmpty(testMode) && bool.TryParse(testMode, out tmode))
                check.TestMode = tmode;

            // The return number is read only for a sale of subtype CheckReturn, and the storno
            // number only for CheckStorno. These are the same conditions under which WriteXml
            // writes them.
            if (check.DocType == LANLARELCheckDocumentType.SaleGoods &&
                check.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
                check.OrderRetNum = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/ORDERRETNUM");

            if (check.DocType == LANLARELCheckDocumentType.SaleGoods &&
                check.DocSubType == LANLARELCheckDocumentSubType.CheckStorno)
                check.OrderStorNum = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/ORDERSTORNUM");

            long cashDeskNum;
            if (Int64.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/CASHDESKNUM"), out cashDeskNum))
                check.CashDeskNum = cashDeskNum;

            long cashRegisterNum;
            if (Int64.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/CASHREGISTERNUM"), out cashRegisterNum))
                check.CashRegisterNum = cashRegisterNum;
            check.Cashier = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/CASHIER");

            // Money is parsed with en-US conventions and NumberStyles.Currency, so "1,234.50"
            // gives 1234.50 and a leading "$" is accepted. A missing or unparseable element leaves
            // the property as it was.
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/SUM"), NumberStyles.Currency, cultureEnUS, out val))
                check.TotalSum = val;
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/PWNSUMISSUED"), NumberStyles.Currency, cultureEnUS, out val))
                check.PwnSumIssued = val;
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/PWNSUMRECEIVED"), NumberStyles.Currency, cultureEnUS, out val))
                check.PwnSumReceived = val;
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/RNDSUM"), NumberStyles.Currency, cultureEnUS, out val))
                check.RoundSum = val;
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/NORNDSUM"), NumberStyles.Currency, cultureEnUS, out val))
                check.NonRoundSum = val;
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/DISCOUNTSUM"), NumberStyles.Currency, cultureEnUS, out val))
                check.DiscountSum = val;
            // PARTPAYTYPE uses plain uint parsing, so a negative or non-numeric value leaves
            // PartPayType null.
            uint partPayType;
            if (uint.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/PARTPAYTYPE"), out partPayType))
                check.PartPayType = partPayType;
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/PARTPAYSUM"), NumberStyles.Currency, cultureEnUS, out val))
                check.PartPaySum = val;
            if (decimal.TryParse(XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/PARTPAYPERCENT"), NumberStyles.Currency, cultureEnUS, out val))
                check.PartPayPercent = val;
            check.PartPayOrdPrePayNum = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKTOTAL/PARTPAYORDPREPAYNUM");
            // For a part-payment document the reported total is the part sum. SUM 1000.00 with
            // PARTPAYTYPE 2 and PARTPAYSUM 300.00 leaves TotalSum at 300.00. A null PartPayType
            // fails the comparison, so the full SUM stays.
            if (check.PartPayType > 0 && check.PartPaySum.HasValue)
                check.TotalSum = check.PartPaySum.Value;

            check.Comment = XmlUtils.GetXmlNodeVal(xmlDoc, "/CHECK/CHECKHEAD/COMMENT");
            // The comment search covers the CHECKHEAD element and everything inside it. A document
            // with no CHECKHEAD makes OuterXml throw here on a null node.
            var headNode = XElement.Parse(xmlDoc.SelectSingleNode("/CHECK/CHECKHEAD").OuterXml);
            // The VELVARIACOMMENT block that WriteXml writes is found by its opening tag. If the
            // first such comment is not well-formed XML, ParseXMLComment returns null and the
            // fallback prefix is tried as well. Enum and Guid conversions inside ParseComment are
            // not caught here.
            var parsedComment = ParseXMLComment(headNode, "<VELVARIACOMMENT");
            if (parsedComment != null)
                ParseComment(parsedComment, check);
            else
            {
                // Fallback marker for the header comment. It is used only when no comment starts
                // with the VELVARIACOMMENT tag.
                parsedComment = ParseXMLComment(headNode, CommentHeaderBlock.UnPackString());
                if (parsedComment != null)
                    ParseComment(parsedComment, check);
            }

            #region PAYS

            // Pays is created before the loop, so it is non-null afterwards. An exception in any
            // row is logged and ends the loop, and rows already added stay. One example is a
            // missing or non-integer PAYFORMCD reaching int.Parse.
            check.Pays = new List<LANLARELCheckPay>();
            try
            {
                var xmlPayNodeList = xmlDoc.SelectNodes("/CHECK/CHECKPAY/ROW");
                foreach (XmlNode xmlPayNode in xmlPayNodeList)
                {
                    decimal rsum;
                    // Rows without a parseable SUM are skipped and are not logged.
                    if (!decimal.TryParse(xmlPayNode["SUM"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out rsum))
                        continue;
                    var checkPay = new LANLARELCheckPay
                    {
                        PayFormCode = int.Parse(xmlPayNode["PAYFORMCD"]?.FirstChild?.Value),
                        PaymentForm = xmlPayNode["PAYFORMNM"]?.FirstChild?.Value,
                        Sum = rsum
                    };
                    if (decimal.TryParse(xmlPayNode["PROVIDED"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        checkPay.SumProvided = val;
                    if (decimal.TryParse(xmlPayNode["REMAINS"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        checkPay.Remainder = val;
                    // The pay is added before its PAYSYS details are filled in. It is the same
                    // object, so those details still appear on the list entry.
                    check.Pays.Add(checkPay);
                    // Only the first PAYSYS row is read, and WriteXml writes at most one card row
                    // per payment.
                    var paySysNodes = xmlPayNode.SelectNodes("PAYSYS/ROW");
                    if (paySysNodes.Count > 0)
                    {
                        XmlNode paySysNode = paySysNodes[0];
                        checkPay.IssuerName = XmlUtils.GetXmlNodeVal(paySysNode, "NAME");
                        checkPay.AcquireName = XmlUtils.GetXmlNodeVal(paySysNode, "ACQUIRENM");
                        checkPay.AcquireTransactionID = XmlUtils.GetXmlNodeVal(paySysNode, "ACQUIRETRANSID");
                        checkPay.PostTransNum = XmlUtils.GetXmlNodeVal(paySysNode, "POSTRANSNUM");
                        checkPay.DeviceID = XmlUtils.GetXmlNodeVal(paySysNode, "DEVICEID");
                        checkPay.EPZDetails = XmlUtils.GetXmlNodeVal(paySysNode, "EPZDETAILS");
                        checkPay.AuthCode = XmlUtils.GetXmlNodeVal(paySysNode, "AUTHCD");
                        DateTime parsedDate;
                        // POSTRANSDATE uses the same ddMMyyyyHHmmss form that WriteXml writes. An
                        // unparseable value leaves PostTransDate unset.
                        if (DateTime.TryParseExact(XmlUtils.GetXmlNodeVal(paySysNode, "POSTRANSDATE"), "ddMMyyyyHHmmss", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out parsedDate))
                            checkPay.PostTransDate = parsedDate;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
            }

            #endregion

            #region TAXES

            // Tax rows follow the same pattern as pays. A row without an integer TYPE is skipped,
            // and an exception is logged and stops the loop.
            check.Taxes = new List<LANLARELCheckTax>();
            try
            {
                var xmlTaxNodeList = xmlDoc.SelectNodes("/CHECK/CHECKTAX/ROW");
                foreach (XmlNode xmlTaxNode in xmlTaxNodeList)
                {
                    int taxType;

                    if (!int.TryParse(xmlTaxNode["TYPE"]?.FirstChild?.Value, out taxType))
                        continue;
                    var checkTax = new LANLARELCheckTax(taxType);
                    checkTax.TaxCode = xmlTaxNode["LETTER"]?.FirstChild?.Value;
                    checkTax.Name = xmlTaxNode["NAME"]?.FirstChild?.Value;
                    if (decimal.TryParse(xmlTaxNode["PRC"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        checkTax.TaxPrc = val;
                    if (decimal.TryParse(xmlTaxNode["SUM"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        checkTax.TaxSum = val;
                    if (decimal.TryParse(xmlTaxNode["TURNOVER"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        checkTax.TurnOver = val;
                    if (decimal.TryParse(xmlTaxNode["SOURCESUM"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        checkTax.SourceSum = val;
                    check.Taxes.Add(checkTax);
                }
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
            }
            // Built outside the try, so two taxes with the same Letter make ToDictionary throw out
            // of ReadXml. The dictionary lets each line item map the characters of its LETTERS to
            // taxes.
            var taxDict = check.Taxes.ToDictionary(t => t.Letter);

            #endregion

            #region BODIES

            // Each CHECKBODY row becomes one LANLARELCheckBody. An exception is logged, and the
            // rows added so far are kept.
            check.Bodies = new List<LANLARELCheckBody>();
            try
            {
                var xmlBodyNodeList = xmlDoc.SelectNodes("/CHECK/CHECKBODY/ROW");
                foreach (XmlNode xmlBodyNode in xmlBodyNodeList)
                {
                    string taxLetters = xmlBodyNode["LETTERS"]?.FirstChild?.Value;
                    var bodyItem = new LANLARELCheckBody
                    {
                        Code = xmlBodyNode["CODE"]?.FirstChild?.Value,
                        Uktzed = xmlBodyNode["UKTZED"]?.FirstChild?.Value,
                        Dkpp = xmlBodyNode["DKPP"]?.FirstChild?.Value,
                        BarCode = xmlBodyNode["BARCODE"]?.FirstChild?.Value,
                        Name = xmlBodyNode["NAME"]?.FirstChild?.Value,
                        UnitCode = xmlBodyNode["UNITCD"]?.FirstChild?.Value,
                        UnitName = xmlBodyNode["UNITNM"]?.FirstChild?.Value,
                        PayerPactNum = xmlBodyNode["PAYERPACTNUM"]?.FirstChild?.Value
                    };
                    bool pwndir;
                    if (bool.TryParse(xmlBodyNode["PWNDIR"]?.FirstChild?.Value, out pwndir))
                        bodyItem.PwnDir = pwndir;
                    // Each character of LETTERS is looked up: a VAT tax sets Letter and an excise
                    // tax sets LetterExcise. So LETTERS "AE", with A as VAT and E as excise, fills
                    // both. Letters missing from the dictionary, or of another rate type, are
                    // ignored, and a later letter of the same type overwrites an earlier one.
                    if (taxLetters != null)
                    {
                        foreach (char taxLetter in taxLetters.ToCharArray())
                        {
                            string strTaxLetter = taxLetter.ToString();
                            LANLARELCheckTax tax;
                            if (taxDict.TryGetValue(strTaxLetter, out tax))
                            {
                                switch ((RateType)tax.Type)
                                {
                                    case RateType.VAT:
                                        bodyItem.Letter = strTaxLetter;
                                        break;
                                    case RateType.ExciseTax:
                                        bodyItem.LetterExcise = strTaxLetter;
                                        break;
                                }
                            }
                        }
                    }
                    if (decimal.TryParse(xmlBodyNode["AMOUNT"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        bodyItem.Amount = val;
                    if (decimal.TryParse(xmlBodyNode["PRICE"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        bodyItem.Price = val;
                    if (decimal.TryParse(xmlBodyNode["COST"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        bodyItem.Cost = val;
                    int iVal;
                    // DISCOUNTTYPE is cast to DiscountType without a range check.
                    if (int.TryParse(xmlBodyNode["DISCOUNTTYPE"]?.FirstChild?.Value, out iVal))
                        bodyItem.DiscountType = (DiscountType)iVal;
                    if (decimal.TryParse(xmlBodyNode["DISCOUNTPERCENT"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        bodyItem.DiscountPercent = val;
                    if (decimal.TryParse(xmlBodyNode["DISCOUNTSUM"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        bodyItem.DiscountSum = val;
                    if (decimal.TryParse(xmlBodyNode["PARTPAYSUM"]?.FirstChild?.Value, NumberStyles.Currency, cultureEnUS, out val))
                        bodyItem.PartPaySum = val;
                    // Each row's own comments are searched separately, so a description block in
                    // one row never applies to another row.
                    var partNode = XElement.Parse(xmlBodyNode.OuterXml);
                    // This block carries the LEFTTOPAY and ALREADYPAYED sums that WriteXml puts in
                    // each row. As with the header, a malformed first match falls through to the
                    // fallback prefix.
                    var parsed = ParseXMLComment(partNode, "<VELVARIADESCRIPTION");
                    if (parsed != null)
                        ParseDescription(parsed, bodyItem);
                    else
                    {
                        // Fallback marker for the row description comment, tried only when no
                        // VELVARIADESCRIPTION comment is found.
                        parsed = ParseXMLComment(partNode, CommentBodyBlock.UnPackString());
                        if (parsed != null)
                            ParseDescription(parsed, bodyItem);
                    }
                    // Excise labels are joined with commas in row order, and ROW entries without
                    // an EXCISELABEL child are skipped. Labels "AB12" and "CD34" give "AB12,CD34",
                    // which WriteXml splits back into two rows. If only blank text was collected,
                    // the stamp is reset to null.
                    var exciseLabels = xmlBodyNode.SelectNodes("EXCISELABELS/ROW");
                    if (exciseLabels.Count > 0)
                    {
                        bodyItem.ExciseStamp = string.Empty;
                        foreach (XmlNode node in exciseLabels)
                        {
                            var exciseLabel = node["EXCISELABEL"];
                            if (exciseLabel != null)
                            {
                                if (bodyItem.ExciseStamp.Length > 0)
                                    bodyItem.ExciseStamp += ",";
                                bodyItem.ExciseStamp += exciseLabel.FirstChild?.Value;
                            }
                        }
                        if (bodyItem.ExciseStamp.Trim().Length == 0)
                            bodyItem.ExciseStamp = null;
                    }

                    check.Bodies.Add(bodyItem);
                }
                if ((check != null && !check.OFLSID.HasValue) && check?.OrderTaxNum?.Contains(".") == true)
                {
                    long oflsid;
                    if (long.TryParse(OrderTaxNum.Split('.')[0], out oflsid))
                        check.OFLSID = oflsid;
                }
            }

            catch (Exception exc)
            {
                Logger.LogException(exc);
            }

            #endregion
            // The value is whatever LANLARELApi holds at this moment, not something read from
            // checkDataXML.
            if (check != null)
                check.SubjectKeyID = LANLARELApi.LastUnsignXMLSignerSubjectKeyId;

            // These part-payment defaults fill only what the service comment left empty.
            // PARTPAYTYPE 2 gives Prepayment, 3 gives Afterpayment and any other positive value
            // gives PartPayPartial. PARTPAYORDPREPAYNUM then stands in for the prepay order number
            // and, except on returns, for the parent fiscal number. WriteXml leaves both out of
            // the comment for part-payment documents that are not returns.
            if (check.PartPayType > 0)
            {
                if (check.PrePayOrderNum == null)
                    check.PrePayOrderNum = check.PartPayOrdPrePayNum;
                if (!check.PaymentOrder.HasValue)
                    check.PaymentOrder = check.PartPayType == 2 ? Models.PaymentOrder.Prepayment : check.PartPayType == 3 ? Models.PaymentOrder.Afterpayment : Models.PaymentOrder.PartPayPartial;
                if (check.ParentFiscalNumber == null && check.DocSubType != LANLARELCheckDocumentSubType.CheckReturn && check.PartPayOrdPrePayNum != null)
                    check.ParentFiscalNumber = check.PartPayOrdPrePayNum;
            }

            return check;
        }

        // -------------------------------
        // Конвертер, для передачи на ПРРО
        // -------------------------------
        private const string VELVARIACommentName = "VELVARIACOMMENT";
        /// <summary>
        /// These element names inside the header service comment are shared by WriteXml and
        /// ParseComment. A change here affects both sides at once, and XML written under the
        /// previous name will no longer be recognised.
        /// </summary>
        private const string PaymentStatusName = "PAYMENTSTATUS";
        private const string PaymentOrderName = "PAYMENTORDER";
        private const string PrePayOrderNumName = "PREPAYORDERNUM";
        private const string ParentIDName = "PARENTID";
        private const string ParentFiscalNumberName = "PARENTFISCALNUMBER";
        private const string ParentRROFiscalNumberName = "PARENTRROFISCALNUMBER";

        /// <summary>
        /// These are the element names inside each row's description comment. WriteXml writes only
        /// LEFTTOPAY and ALREADYPAYED, while ParseDescription also accepts GOODSID and GOODSMAINID,
        /// so those two are only filled from XML that WriteXml did not produce.
        /// </summary>
        private const string VELVARIADescriptionName = "VELVARIADESCRIPTION";
        private const string LeftToPayName = "LEFTTOPAY";
        private const string AlreadyPayedName = "ALREADYPAYED";
        private const string GoodsIDName = "GOODSID";
        private const string GoodsMainIDName = "GOODSMAINID";

        /// <summary>
        /// Every decimal parse in ReadXml and ParseDescription uses this instance field, so "." is
        /// the decimal separator and "," the group separator whatever the machine culture is.
        /// </summary>
        CultureInfo cultureEnUS = CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Writes into a memory buffer, caches the bytes in XML and returns that same array.
        /// WriteXml closes the stream through its XmlTextWriter, and MemoryStream.ToArray still
        /// works after the stream is closed.
        /// </summary>
        public byte[] WriteByteArray()
        {
            using (var memStream = new MemoryStream())
            {
                WriteXml(memStream);
                XML = memStream.ToArray();
                return XML;
            }
        }

        public void WriteXml(Stream stream)
        {
            // The document is encoded in Windows code page 1251. Disposing the XmlTextWriter also
            // closes the stream that was passed in, so a caller cannot keep writing to it
            // afterwards.
            using (var writer = new XmlTextWriter(stream, Encoding.GetEncoding(1251)))
            {
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 2;
                writer.WriteStartDocument();

                writer.WriteStartElement("CHECK");
                // The xsi namespace and the schema location are written as plain attributes on the
                // root element.
                writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                writer.WriteAttributeString("xsi:noNamespaceSchemaLocation", "check01.xsd");

                writer.WriteStartElement("CHECKHEAD");

                // Only SaleGoods also writes DOCSUBTYPE. A DocType outside these five cases writes
                // no DOCTYPE at all.
                switch (DocType)
                {
                    case LANLARELCheckDocumentType.OpenShift:
                        writer.WriteElement("DOCTYPE", (int)LANLARELCheckDocumentType.OpenShift);
                        break;
                    case LANLARELCheckDocumentType.CloseShift:
                        writer.WriteElement("DOCTYPE", (int)LANLARELCheckDocumentType.CloseShift);
                        break;
                    case LANLARELCheckDocumentType.SaleGoods:
                        writer.WriteElement("DOCTYPE", (int)LANLARELCheckDocumentType.SaleGoods);
                        writer.WriteElement("DOCSUBTYPE", (int)DocSubType);
                        break;
                    case LANLARELCheckDocumentType.OfflineBegin:
                        writer.WriteElement("DOCTYPE", (int)LANLARELCheckDocumentType.OfflineBegin);
                        break;
                    case LANLARELCheckDocumentType.OfflineEnd:
                        writer.WriteElement("DOCTYPE", (int)LANLARELCheckDocumentType.OfflineEnd);
                        break;
                }

                // UID is written even when it is Guid.Empty, and ReadXml copies it back into both
                // Uid and DBId.
                writer.WriteElement("UID", Uid);
                writer.WriteElement("TIN", Tin);
                writer.WriteElementNN("IPN", Ipn);
                writer.WriteElement("ORGNM", OrgName);
                writer.WriteElement("POINTNM", PointName);
                writer.WriteElement("POINTADDR", PointAddr);
                // Date and time go into two elements whose formats ReadXml parses back exactly; a
                // time of 14:07:09 becomes "140709".
                writer.WriteElement("ORDERDATE", OrderDate.ToString("ddMMyyyy"));
                writer.WriteElement("ORDERTIME", OrderDate.ToString("HHmmss"));
                writer.WriteElement("ORDERNUM", OrderNum);
                writer.WriteElement("CASHDESKNUM", CashDeskNum);
                writer.WriteElementNN("CASHREGISTERNUM", CashRegisterNum);
                // ORDERRETNUM, ORDERSTORNUM and REVOKELASTONLINEDOC are each written only for the
                // document kind that uses them.
                if (DocType == LANLARELCheckDocumentType.SaleGoods && DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
                    writer.WriteElement("ORDERRETNUM", OrderRetNum);
                if (DocType == LANLARELCheckDocumentType.SaleGoods && DocSubType == LANLARELCheckDocumentSubType.CheckStorno)
                    writer.WriteElement("ORDERSTORNUM", OrderStorNum);
                if (DocType == LANLARELCheckDocumentType.OfflineBegin)
                    writer.WriteElement("REVOKELASTONLINEDOC", RevokeLastOnlineDoc ? "true" : "false");
                writer.WriteElement("CASHIER", Cashier);
                bool isPartPayRcp = PartPayType > 0;
                // The service comment is built here but written only after the last header
                // element. Payment status, payment order, prepay number and parent links have no
                // header elements of their own, so they travel in this comment and ParseComment
                // restores them.
                string comment = CreateXML(commentWriter =>
                {
                    commentWriter.WriteStartElement(VELVARIACommentName);
                    // A null status also passes this test, since null is not equal to Undefined.
                    if (PaymentStatus != Models.PaymentStatus.Undefined)
                        commentWriter.WriteElementEnum(PaymentStatusName, PaymentStatus);
                    // Part-payment documents leave out payment order and prepay number. ReadXml
                    // rebuilds them from PARTPAYTYPE and PARTPAYORDPREPAYNUM instead.
                    if (!isPartPayRcp)
                    {
                        commentWriter.WriteElementEnum(PaymentOrderName, PaymentOrder);
                        commentWriter.WriteElement(PrePayOrderNumName, PrePayOrderNum);
                    }
                    // Parent links are written in every case except a part-payment document that
                    // is not a return.
                    if (!isPartPayRcp || (isPartPayRcp && DocSubType == LANLARELCheckDocumentSubType.CheckReturn))
                    {
                        commentWriter.WriteElement(ParentIDName, ParentID);
                        commentWriter.WriteElement(ParentFiscalNumberName, ParentFiscalNumber);
                        // The parent register number is skipped when it equals this register's
                        // number as text. For example, CashRegisterNum 123 with
                        // ParentRROFiscalNumber "123" writes nothing, and ReadXml then leaves
                        // ParentRROFiscalNumber null.
                        if(CashRegisterNum.ToString() != ParentRROFiscalNumber)
                            commentWriter.WriteElement(ParentRROFiscalNumberName, ParentRROFiscalNumber);
                    }
                    commentWriter.WriteEndElement();
                });
                // The free-text COMMENT element is separate from the service comment, and ReadXml
                // reads it straight back into Comment.
                writer.WriteElement("COMMENT", Comment);
                writer.WriteElement("VER", Ver);
                // ORDERTAXNUM is left out when it is null, empty or whitespace.
                if (!string.IsNullOrWhiteSpace(OrderTaxNum))
                    writer.WriteElement("ORDERTAXNUM", OrderTaxNum);
                // Only documents marked Offline carry OFFLINE and PREVDOCHASH.
                if (Offline)
                {
                    writer.WriteElement("OFFLINE", "true");
                    writer.WriteElementNN("PREVDOCHASH", PrevDocHash);
                }
                // TESTING is never written for offline begin or end documents, even in test mode.
                if (DocType != LANLARELCheckDocumentType.OfflineBegin && DocType != LANLARELCheckDocumentType.OfflineEnd && TestMode)
                    writer.WriteElement("TESTING", "true");

                // The service comment goes after the last CHECKHEAD field. ReadXml finds it
                // through the VELVARIACOMMENT prefix, not by its position.
                if (!string.IsNullOrEmpty(comment))
                    writer.WriteComment(comment);

                writer.WriteEndElement(); // CHECKHEAD

                // Shift, offline-session and storno documents consist of the header alone.
                // Returning from inside the using block still disposes the writer, which finishes
                // the output.
                if (DocType == LANLARELCheckDocumentType.OfflineBegin ||
                    DocType == LANLARELCheckDocumentType.OfflineEnd ||
                    DocType == LANLARELCheckDocumentType.OpenShift ||
                    DocType == LANLARELCheckDocumentType.CloseShift ||
                    (DocType == LANLARELCheckDocumentType.SaleGoods && DocSubType == LANLARELCheckDocumentSubType.CheckStorno)
                    )
                {
                    writer.WriteEndElement(); // CHECK
                    writer.WriteEndDocument();
                    return;
                }

                writer.WriteStartElement("CHECKTOTAL");
                // CHECKTOTAL is written for every sale other than a storno, even when all the
                // optional sums are null.
                writer.WriteElementD2("SUM", TotalSum);
                writer.WriteElementD2NN("PWNSUMISSUED", PwnSumIssued);
                writer.WriteElementD2NN("PWNSUMRECEIVED", PwnSumReceived);
                writer.WriteElementD2NN("RNDSUM", RoundSum);
                writer.WriteElementD2NN("NORNDSUM", NonRoundSum);
                writer.WriteElementD2NN("DISCOUNTSUM", DiscountSum);
                if (PartPayType > 0)
                {
                    writer.WriteElementNN("PARTPAYTYPE", PartPayType);
                    writer.WriteElementD2NN("PARTPAYSUM", PartPaySum);
                    writer.WriteElementD2NN("PARTPAYPERCENT", PartPayPercent);
                    writer.WriteElement("PARTPAYORDPREPAYNUM", PartPayOrdPrePayNum);
                }
                writer.WriteEndElement(); // CHECKTOTAL

                if (Pays?.Count > 0)
                {
                    // ROWNUM is the 1-based position in Pays, so the first payment gets "1".
                    var pays = Pays.ToList();
                    if (pays.Count > 0)
                    {
                        writer.WriteStartElement("CHECKPAY");
                        for (int i = 0; i < pays.Count; i++)
                        {
                            LANLARELCheckPay pay = pays[i];
                            string index = (i + 1).ToString();
                            writer.WriteStartElement("ROW");
                            writer.WriteAttributeString("ROWNUM", index);
                            writer.WriteElement("PAYFORMCD", pay.PayFormCode);
                            writer.WriteElementNN("PAYFORMNM", pay.PayFormName);
                            writer.WriteElementD2NN("SUM", pay.Sum);
                            writer.WriteElementD2NN("PROVIDED", pay.SumProvided);
                            writer.WriteElementD2NN("REMAINS", pay.Remainder);
                            // A PAYSYS block with one ROW is added only for a card payment made
                            // through a terminal. It carries CardSum as its own SUM, separate from
                            // the payment's SUM.
                            if (pay.PayFormCode == (int)PaymentType.Card && pay.PayedWithTerminal)
                            {
                                writer.WriteStartElement("PAYSYS");
                                writer.WriteStartElement("ROW");
                                writer.WriteAttributeString("ROWNUM", "1");
                                writer.WriteElementNN("NAME", pay.IssuerName);
                                writer.WriteElementNN("ACQUIRENM", pay.AcquireName);
                                writer.WriteElementNN("ACQUIRETRANSID", pay.AcquireTransactionID);
                                if (pay.PostTransDate.HasValue)
                                    writer.WriteElementNN("POSTRANSDATE", pay.PostTransDate.Value.ToString("ddMMyyyyHHmmss"));
                                writer.WriteElementNN("POSTRANSNUM", pay.PostTransNum);
                                writer.WriteElementNN("DEVICEID", pay.DeviceID);
                                writer.WriteElementNN("EPZDETAILS", pay.EPZDetails);
                                writer.WriteElementNN("AUTHCD", pay.AuthCode);
                                writer.WriteElementD2NN("SUM", pay.CardSum);
                                writer.WriteEndElement(); // ROW
                                writer.WriteEndElement(); // PAYSYS
                            }
                            writer.WriteEndElement(); // ROW
                        }
                        writer.WriteEndElement(); // CHECKPAY
                    }
                }
                if (Taxes?.Count > 0)
                {
                    int rownum = 0;
                    writer.WriteStartElement("CHECKTAX");

                    // Taxes are written in ascending Type order and ROWNUM counts in that order.
                    // So a list holding type 1 and then type 0 is written with the type-0 tax as
                    // row 1.
                    foreach (var tax in Taxes.OrderBy(t => t.Type))
                    {
                        rownum++;
                        writer.WriteStartElement("ROW");
                        writer.WriteAttributeString("ROWNUM", rownum.ToString());
                        writer.WriteElementNN("TYPE", tax.Type);
                        writer.WriteElementNN("NAME", tax.Name);
                        writer.WriteElementNN("LETTER", tax.Letter);
                        writer.WriteElementD2NN("PRC", tax.TaxPrc);
                        writer.WriteElementD2NN("TURNOVER", tax.TurnOver);
                        writer.WriteElementD2NN("SOURCESUM", tax.SourceSum);
                        writer.WriteElementD2NN("SUM", tax.TaxSum);
                        writer.WriteEndElement(); // ROW
                    }

                    writer.WriteEndElement(); // CHECKTAX
                }
                if (Bodies?.Count > 0)
                {
                    writer.WriteStartElement("CHECKBODY");
                    for (int i = 0; i < Bodies.Count; i++)
                    {
                        LANLARELCheckBody body = Bodies[i];
                        string index = (i + 1).ToString();
                        writer.WriteStartElement("ROW");
                        writer.WriteAttributeString("ROWNUM", index);
                        writer.WriteElementNN("CODE", body.Code);
                        writer.WriteElementNN("BARCODE", body.BarCode);
                        writer.WriteElementNN("UKTZED", body.Uktzed);
                        writer.WriteElementNN("DKPP", body.Dkpp);
                        writer.WriteElementNN("NAME", body.Name);

                        // The description fragment is built now but written as the row's last
                        // child, after any excise labels. CreateXML returns an empty string when
                        // neither sum produces a child element, and then no comment is written.
                        string scomment = CreateXML(descriptionWriter =>
                        {
                            descriptionWriter.WriteStartElement(VELVARIADescriptionName);
                            descriptionWriter.WriteElementD2NN(LeftToPayName, body.LeftToPay);
                            descriptionWriter.WriteElementD2NN(AlreadyPayedName, body.AlreadyPayed);
                            descriptionWriter.WriteEndElement();
                        });

                        writer.WriteElementNN("UNITCD", body.UnitCode);
                        writer.WriteElementNN("UNITNM", body.UnitName);
                        writer.WriteElementD3NN("AMOUNT", body.Amount);
                        writer.WriteElementD2NN("PRICE", body.Price);
                        writer.WriteElement("LETTERS", body.Letters);
                        writer.WriteElementD2NN("COST", body.Cost);
                        writer.WriteElement("PAYERPACTNUM", body.PayerPactNum);
                        writer.WriteElementNN("PWNDIR", body.PwnDir);
                        writer.WriteElementNN("DISCOUNTTYPE", (int?)body.DiscountType);
                        writer.WriteElementD2NN("DISCOUNTPERCENT", body.DiscountPercent);
                        writer.WriteElementD2NN("DISCOUNTSUM", body.DiscountSum);
                        // Each row gets its own PARTPAYSUM only on part-payment documents, the
                        // same condition as the CHECKTOTAL part-payment block.
                        if (PartPayType > 0)
                            writer.WriteElementD2NN("PARTPAYSUM", body.PartPaySum);
                        // For prepayment and afterpayment, each row gets a COMMENT with Cost minus
                        // DiscountSum, with nulls counted as zero, formatted in the current
                        // culture. Cost 150.00 and DiscountSum 10.00 give 140.00.
                        if (PaymentOrder == Models.PaymentOrder.Prepayment)
                            writer.WriteElementNN("COMMENT", string.Format("Передоплата {0} грн.", (body.Cost ?? 0M) - (body.DiscountSum ?? 0M)));
                        if (PaymentOrder == Models.PaymentOrder.Afterpayment)
                            writer.WriteElementNN("COMMENT", string.Format("Післяплата {0} грн.", (body.Cost ?? 0M) - (body.DiscountSum ?? 0M)));

                        if (!string.IsNullOrEmpty(body.ExciseStamp))
                        {
                            writer.WriteStartElement("EXCISELABELS");
                            // Spaces are removed first, then the text is split on commas and empty
                            // pieces are dropped. So "AB 12, ,CD34" becomes "AB12" and "CD34",
                            // written with ROWNUM 1 and 2.
                            var stampsList = body.ExciseStamp.Replace(" ", "").Split(',').Where(x => !string.IsNullOrEmpty(x)).ToList();
                            if (stampsList != null)
                            {
                                for (int j = 0; j < stampsList.Count; j++)
                                {
                                    writer.WriteStartElement("ROW");
                                    writer.WriteAttributeString("ROWNUM", string.Format("{0}", j + 1));
                                    writer.WriteElement("EXCISELABEL", stampsList[j]);
                                    writer.WriteEndElement(); // ROW
                                }
                            }
                            writer.WriteEndElement(); // EXCISELABELS
                        }
                        if (!string.IsNullOrEmpty(scomment))
                            writer.WriteComment(scomment);
                        writer.WriteEndElement(); // ROW
                    }
                    writer.WriteEndElement(); // CHECKBODY
                }
                writer.WriteEndElement(); // CHECK
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Runs the callback against a fragment-level XmlWriter over a string, so the result has no
        /// XML declaration and starts directly with the element's opening tag, which
        /// ParseXMLComment later matches. A root element with nothing inside is written
        /// self-closing, parses as empty and yields String.Empty, so callers can skip the comment.
        /// The callback must write exactly one element, or XElement.Parse throws.
        /// </summary>
        private string CreateXML(Action<XmlWriter> createXML)
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                Indent = true
            };
            using (StringWriter sw = new StringWriter())
            {
                string xml;
                using (XmlWriter xw = XmlWriter.Create(sw, settings))
                {
                    createXML(xw);
                }

                xml = sw.ToString();
                if (XElement.Parse(xml).IsEmpty)
                    return String.Empty;
                return xml;
            }
        }

        /// <summary>
        /// Each descendant element is matched by local name, and unknown names are ignored.
        /// Enum.Parse accepts a member name or a number and throws on anything else, and the Guid
        /// cast throws on a malformed PARENTID. Neither failure is caught here or in ReadXml. A
        /// later duplicate element overwrites an earlier one.
        /// </summary>
        private void ParseComment(XElement comment, LANLARELCheck check)
        {
            if (comment == null)
                return;
            foreach (XElement descendant in comment.Descendants())
            {
                switch (descendant.Name.LocalName)
                {
                    case PaymentStatusName:
                        check.PaymentStatus = (Models.PaymentStatus)Enum.Parse(typeof(Models.PaymentStatus), descendant.Value);
                        break;
                    case PaymentOrderName:
                        check.PaymentOrder = (Models.PaymentOrder)Enum.Parse(typeof(Models.PaymentOrder), descendant.Value);
                        break;
                    case PrePayOrderNumName:
                        check.PrePayOrderNum = descendant.Value;
                        break;
                    case ParentIDName:
                        check.ParentID = (Guid)descendant;
                        break;
                    case ParentFiscalNumberName:
                        check.ParentFiscalNumber = descendant.Value;
                        break;
                    case ParentRROFiscalNumberName:
                        check.ParentRROFiscalNumber = descendant.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// For the two sums, a value that fails to parse is still assigned as 0, so LEFTTOPAY "abc"
        /// sets LeftToPay to 0. In the Guid cases, continue moves to the next element and leaves
        /// the property untouched when the text is empty or not a Guid.
        /// </summary>
        private void ParseDescription(XElement description, LANLARELCheckBody item)
        {
            if (description == null)
                return;

            foreach (XElement descendant in description.Descendants())
            {
                var nodeName = descendant.Name.LocalName;
                switch (nodeName)
                {
                    case LeftToPayName:
                    case AlreadyPayedName:
                        decimal lpaSum;
                        decimal.TryParse(descendant.Value, NumberStyles.Currency, cultureEnUS, out lpaSum);
                        if (nodeName == LeftToPayName)
                            item.LeftToPay = lpaSum;
                        else if (nodeName == AlreadyPayedName)
                            item.AlreadyPayed = lpaSum;
                        break;
                    case GoodsIDName:
                        {
                            if (string.IsNullOrEmpty(descendant.Value))
                                continue;
                            Guid goodsID;
                            if (!Guid.TryParse(descendant.Value, out goodsID))
                                continue;
                            item.GoodsID = goodsID;
                        }
                        break;
                    case GoodsMainIDName:
                        {
                            if (string.IsNullOrEmpty(descendant.Value))
                                continue;
                            Guid goodsMainID;
                            if (!Guid.TryParse(descendant.Value, out goodsMainID))
                                continue;
                            item.GoodsMainID = goodsMainID;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// These fallback comment prefixes are kept packed and passed through UnPackString on each
        /// ReadXml call. The first serves row descriptions and the second serves the header.
        /// </summary>
        private string CommentBodyBlock = "PENBU0hBTE9UREVTQ1JJUFRJT04=";
        private string CommentHeaderBlock = "PENBU0hBTE9UQ09NTUVOVA==";

        /// <summary>
        /// Collects the text of every comment at any depth under the element, in document order.
        /// </summary>
        private List<string> GetComments(XElement element)
        {
            return element.DescendantNodes()
                .Where(n => n.NodeType == XmlNodeType.Comment)
                .Cast<XComment>()
                .Select(c => c.Value)
                .ToList();
        }

        /// <summary>
        /// Returns the element held in the first comment whose text starts with the prefix,
        /// compared ignoring case. Only that first match is tried, so a later valid comment with
        /// the same prefix is never used. No comments, no match, or text that is not well-formed
        /// XML all give null, and the last case is logged first.
        /// </summary>
        private XElement ParseXMLComment(XElement parent, string sratsWith)
        {
            var comments = GetComments(parent);

            if (comments.Count == 0)
                return null;

            var comment = comments.FirstOrDefault(s => s.StartsWith(sratsWith, StringComparison.OrdinalIgnoreCase));

            if (comment == null)
                return null;

            XElement tree;

            try
            {
                tree = XElement.Parse(comment);
            }
            catch (XmlException exc)
            {
                Logger.LogException(exc);
                return null;
            }

            return tree;
        }
    }
}
