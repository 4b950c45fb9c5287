/*
 * Holds one Z-report and converts it between three forms: the properties of this object, the ZREP
 * XML document, and the core Report model. The constructors fill the header from a tax object and
 * a registrar. WriteXml, wrapped by WriteByteArray, writes the properties as a ZREPHEAD, optional
 * ZREPREALIZ and ZREPRETURN sections, and a ZREPBODY that is always written. FillFromXml does the
 * reverse: it parses the bytes in XML back into the header properties and three new nested
 * containers. MapToZReport reads those containers to build a Report, so it relies on FillFromXml,
 * or equal assignments, having run first.
 */
using VELVARIA.Core;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Звіт типу z
    /// </summary>
    public class DFSZReport
    {
        /// <summary>
        /// Sets the defaults that the parameterised constructor also gets through this(): Ver 1,
        /// written later as VER, and ReportZero 1.
        /// </summary>
        public DFSZReport()
        {
            Ver = 1;
            ReportZero = 1;
        }

        /// <summary>
        /// Null tax object or registrar gives null header fields and CashDeskNum 0. The cashier
        /// always comes from LANLARELApi, never from the arguments.
        /// </summary>
        public DFSZReport(TaxObjectItem taxItem, TransactionsRegistrarItem rro) : this()
        {
            Tin = taxItem?.Tin;
            Ipn = taxItem?.Ipn;
            OrgName = taxItem?.OrgName;
            PointName = taxItem?.Name;
            PointAddr = taxItem?.Address;
            // NumLocal and NumFiscal later appear in the XML as CASHDESKNUM and CASHREGISTERNUM. A
            // missing registrar leaves CashRegisterNum null, which MapToZReport turns into 0.
            CashDeskNum = rro?.NumLocal ?? 0;
            CashRegisterNum = rro?.NumFiscal;
            Cashier = LANLARELApi.GetCashier();
        }

        public bool Present { get; set; } // запис представлено в LANLAREL
        public Guid DBId { get; set; } // ID записи в локальной БД      
        /// <summary>
        /// Not part of the XML. MapToZReport copies it to the Report and passes it to
        /// IReportEngine.CalculateTaxes.
        /// </summary>
        public Guid ShiftId { get; set; }// ID смены (UID смены)           
        public int Ver { get; set; } // VER версия Макета    
        public Guid Uid { get; set; } // UID GUID, унікальний номер документа, згенерований контролером РРО (ХХХХХХХХ-ХХХХ-ХХХХ-ХХХХ-ХХХХХХХХХХХХ)
        public string Tin { get; set; } // TIN продавца
        public string Ipn { get; set; } // IPN продавца (обов'язковий параметер, якщо платник податку - фізична особа)
        public string OrgName { get; set; } // ORGNM Назва організації, що працює з пристроєм
        public string PointName { get; set; } // POINTNM Назва торгової точки
        public string PointAddr { get; set; } // POINTADDR Адреса торгової точки
        public DateTime OrderDate { get; set; } // ORDERDATE Дата фіскального чека
        /// <summary>
        /// Written as ORDERNUM. FillFromXml replaces it only when the element parses as a long.
        /// </summary>
        public long OrderNum { get; set; } // ORDERNUM Номер фіскального чека
        public string OrderTaxNum { get; set; } // Унікальний номер фіскального чека
        public long? OFLSID { get; set; } // OFLSID  Унікальний ІД пакунка обмінів
        public long CashDeskNum { get; set; } // CASHDESKNUM Номер РРО в магазині
        public long? CashRegisterNum { get; set; } // CASHREGISTERNUM Номер ПРРО (фіскальний номер) - цифри.
        public string Cashier { get; set; } // CASHIER Ім'я касира
        /// <summary>
        /// ServiceInput and ServiceOutput go into ZREPBODY, where null is written as 0.
        /// </summary>
        public decimal? ServiceInput { get; set; } // SERVICEINPUT  Сума службового внесення в касу
        public decimal? ServiceOutput { get; set; } // SERVICEOUTPUT  Сума службової видачі з каси

        /// <summary>
        /// Written as ORDERSCNT inside ZREPREALIZ, so it appears only when the sale sum is
        /// positive.
        /// </summary>
        public int OrderCount { get; set; } // ORDERSCNT (для Z-звіту) кількість продажів

        /// <summary>
        /// Written as ORDERSCNT inside ZREPRETURN, so it appears only when the return total is
        /// positive.
        /// </summary>
        public int OrderExpCount { get; set; } // ORDERSCNT (для Z-звіту) кількість повернень

        public int OrderLast { get; set; } // obsolete

        public int ReportZero { get; set; } // За 4-й квартал 2019 року завжди 1
        public string RegNumAuto { get; set; } // Регистрационный номер
        public bool Sent { get; set; }
        /// <summary>
        /// FillFromXml reads the report from these bytes and does nothing when they are null.
        /// </summary>
        public byte[] XML { get; set; } // Отчет в формате XML
        public bool Offline { get; set; }
        public string PrevDocHash { get; set; }

        #region LANLAREL datastruct

        /// <summary>
        /// Holds the sale total SumReal, the return total SumRet, and both lists of payment-form
        /// rows, ZFormRealiz for sales and ZFormReturn for returns.
        /// </summary>
        public DFSZReportPay ZFormPay { get; set; }
        /// <summary>
        /// Holds the sale total and the per-rate tax rows for sales.
        /// </summary>
        public DFSZSumreal ZFormSumReal { get; set; }

        /// <summary>
        /// Holds the return total TotalSumRet, which decides whether ZREPRETURN is written, and the
        /// per-rate tax rows for returns.
        /// </summary>
        public DFSZSumreturn ZFormSumReturn { get; set; }

        #endregion

        /// <summary>
        /// Запис xml-документу в потік
        /// </summary>
        [Obsolete("Запис відбувається в ХML відбувається в класі Report.cs")]
        public void WriteXml(Stream stream)
        {
            // The writer encodes text with code page 1251. Disposing it at the end of the using
            // block also ends writing to the given stream.
            using (var xml = new XmlTextWriter(stream, Encoding.GetEncoding(1251)))
            {
                xml.Formatting = Formatting.Indented;
                xml.Indentation = 2;
                xml.WriteStartDocument();

                #region ZREP

                xml.WriteStartElement("ZREP");
                xml.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                // The root carries a schema-instance namespace and a schema location, written as
                // plain attributes.
                xml.WriteAttributeString("xsi:noNamespaceSchemaLocation", "zrep01.xsd");

                #region +ZREPHEAD

                xml.WriteStartElement("ZREPHEAD");
                xml.WriteElement("UID", Uid);
                xml.WriteElement("TIN", Tin);
                // IPN and CASHREGISTERNUM go through WriteElementNN while the other header fields
                // use WriteElement. A null CashRegisterNum is handed to WriteElementNN unchanged.
                xml.WriteElementNN("IPN", Ipn);
                xml.WriteElement("ORGNM", OrgName); // Название организации
                xml.WriteElement("POINTNM", PointName);
                xml.WriteElement("POINTADDR", PointAddr);
                // The timestamp is split into two elements. A time of 14:05:09, for example,
                // becomes ORDERTIME "140509". FillFromXml joins the two again.
                xml.WriteElement("ORDERDATE", OrderDate.ToString("ddMMyyyy"));
                xml.WriteElement("ORDERTIME", OrderDate.ToString("HHmmss"));
                xml.WriteElement("ORDERNUM", OrderNum);
                xml.WriteElement("CASHDESKNUM", CashDeskNum);
                xml.WriteElementNN("CASHREGISTERNUM", CashRegisterNum);
                xml.WriteElement("CASHIER", Cashier);
                xml.WriteElement("VER", Ver);

                // ORDERTAXNUM is written only when it has non-whitespace text, so an empty or
                // blank value leaves the element out.
                if (!string.IsNullOrWhiteSpace(OrderTaxNum))
                {
                    xml.WriteElement("ORDERTAXNUM", OrderTaxNum);
                }

                // Offline reports carry a flag and the hash of the previous document. PREVDOCHASH
                // is left out when it is null (WriteElement writes no element for null).
                if (Offline)
                {
                    xml.WriteElement("OFFLINE", "true");
                    xml.WriteElement("PREVDOCHASH", PrevDocHash);
                }

                xml.WriteEndElement();
                #endregion
                #region +ZREPREALIZ

                // ZFormPay is created if missing so that the checks below, and the return section
                // later, can read its members. A new instance is kept on the object.
                if (ZFormPay == null) ZFormPay = new DFSZReportPay();
                // A null SumReal compares false, so the whole ZREPREALIZ section is skipped for
                // null, zero or negative sales.
                if (ZFormPay.SumReal > 0)
                {
                    xml.WriteStartElement("ZREPREALIZ");
                    xml.WriteElementD2NN(@"SUM", ZFormPay.SumReal ?? 0);
                    xml.WriteElement("ORDERSCNT", OrderCount);

                    if (ZFormPay.ZFormRealiz?.Count > 0)
                    {

                        // Only rows with a positive sum are written, and ROWNUM counts the
                        // filtered list. For rows with sums 100, 0 and 50, two rows come out,
                        // numbered 1 and 2.
                        var payforms = ZFormPay.ZFormRealiz.Where(x => (x.SumPayReal ?? 0) > 0).ToList();
                        if (payforms.Count > 0)
                        {
                            xml.WriteStartElement("PAYFORMS");
                             for (var i = 0; i < payforms.Count; i++)
                            {
                                var payform = payforms[i];
                                xml.WriteStartElement("ROW");
                                // ROWNUM is one-based and written with the current culture's
                                // integer formatting.
                                xml.WriteAttributeString("ROWNUM", (i + 1).ToString());
                                xml.WriteElement("PAYFORMCD", payform.CodePayReal);
                                xml.WriteElement("PAYFORMNM", payform.FormPayReal);
                                xml.WriteElementD2NN("SUM", payform.SumPayReal);
                                xml.WriteEndElement();
                            }
                            xml.WriteEndElement();
                        }
                    }

                    // Tax rows are not filtered by amount. Every entry is written in list order,
                    // numbered from 1.
                    if (ZFormSumReal.ZFormTax?.Count > 0)
                    {
                        xml.WriteStartElement("TAXES");
                        for (var i = 0; i < ZFormSumReal.ZFormTax.Count; i++)
                        {
                            var tax = ZFormSumReal.ZFormTax[i];
                            xml.WriteStartElement("ROW");
                            xml.WriteAttributeString("ROWNUM", (i + 1).ToString());
                            xml.WriteElement("TYPE", tax.TaxCode);
                            xml.WriteElement("NAME", tax.TaxName);
                            xml.WriteElement("LETTER", tax.Letter);
                            xml.WriteElementD2NN("PRC", tax.TaxPrc);
                            xml.WriteElementD2NN("TURNOVER", tax.TurnOver);
                            xml.WriteElementD2NN("SUM", tax.TaxTotal);
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                #endregion

                // Created if missing so that TotalSumRet can be compared. Null, zero or a negative
                // total leaves ZREPRETURN out.
                if (ZFormSumReturn == null) ZFormSumReturn = new DFSZSumreturn();
                if (ZFormSumReturn.TotalSumRet > 0)
                {
                    #region ZREPRETURN
                    xml.WriteStartElement("ZREPRETURN");
                    xml.WriteElementD2NN("SUM", ZFormSumReturn.TotalSumRet);
                    xml.WriteElement("ORDERSCNT", OrderExpCount);
                    // The return section takes its total from ZFormSumReturn but its payment rows
                    // from ZFormPay.ZFormReturn. As with sales, only rows with a positive
                    // SumPayRet are kept and numbered.
                    if (ZFormPay.ZFormReturn?.Count > 0)
                    {
                        var payforms = ZFormPay?.ZFormReturn.Where(x => (x.SumPayRet ?? 0) > 0).ToList();
                        if (payforms?.Count > 0)
                        {
                            xml.WriteStartElement("PAYFORMS");
                            for (var i = 0; i < payforms.Count; i++)
                            {
                                var payform = payforms[i];
                                xml.WriteStartElement("ROW");
                                xml.WriteAttributeString("ROWNUM", (i + 1).ToString());
                                xml.WriteElement("PAYFORMCD", payform.CodePayRet);
                                xml.WriteElement("PAYFORMNM", payform.FormPayRet);
                                xml.WriteElementD2NN("SUM", payform.SumPayRet);
                                xml.WriteEndElement();
                            }
                            xml.WriteEndElement();
                        }
                    }

                    // Return tax rows are all written in list order, with the same element names
                    // as the sale tax rows.
                    if (ZFormSumReturn.ZFormTaxRet?.Count > 0)
                    {
                        xml.WriteStartElement("TAXES");
                        for (var i = 0; i < ZFormSumReturn.ZFormTaxRet.Count; i++)
                        {
                            var tax = ZFormSumReturn.ZFormTaxRet[i];
                            xml.WriteStartElement("ROW");
                            xml.WriteAttributeString("ROWNUM", (i + 1).ToString());
                            xml.WriteElement("TYPE", tax.TaxCodeRet);
                            xml.WriteElement("NAME", tax.TaxNameRet);
                            xml.WriteElement("LETTER", tax.TaxLetterRet);
                            xml.WriteElementD2NN("PRC", tax.TaxPrcRet);
                            xml.WriteElementD2NN("TURNOVER", tax.TaxTurnOverRet);
                            xml.WriteElementD2NN("SUM", tax.TaxTotalRet);
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    #endregion
                }

                #region ZREPBODY
                // ZREPBODY is written for every report, even one with no sales or returns, with
                // missing service amounts as 0.
                xml.WriteStartElement("ZREPBODY");
                xml.WriteElementD2("SERVICEINPUT", ServiceInput ?? 0);
                xml.WriteElementD2("SERVICEOUTPUT", ServiceOutput ?? 0);
                xml.WriteEndElement();
                #endregion

                // This closes ZREP. The order of the WriteEndElement calls must match the start
                // calls above, or elements would nest wrongly.
                xml.WriteEndElement();
                #endregion
                xml.WriteEndDocument();
            }
        }

        /// <summary>
        /// Сохранение отчета в массив байт - Xml документ
        /// </summary>
        public byte[] WriteByteArray()
        {
            // WriteXml closes the stream when its writer is disposed. MemoryStream.ToArray still
            // returns the written bytes after that, so reading the buffer afterwards works.
            using (var zStream = new MemoryStream())
            {
                WriteXml(zStream);
                return zStream.ToArray();
            }
        }

        /// <summary>
        /// Читання полей з поля XML -> XMLDocument
        /// </summary>
        public void FillFromXml()
        {
            // With no bytes the method returns at once, and every property keeps its current
            // value.
            var zXML = XML;
            if (zXML != null)
            {
                var zDoc = new XmlDocument();
                using (var zStream = new MemoryStream(zXML))
                    zDoc.Load(zStream);

                // All three containers and their lists are replaced with new, empty ones, so
                // earlier rows never mix with the rows parsed here.
                ZFormPay = new DFSZReportPay();
                ZFormPay.ZFormRealiz = new List<DFSZRealiz>();
                ZFormPay.ZFormReturn = new List<DFSZRet>();

                ZFormSumReal = new DFSZSumreal();
                ZFormSumReal.ZFormTax = new List<DFSZTax>();

                ZFormSumReturn = new DFSZSumreturn();
                ZFormSumReturn.ZFormTaxRet = new List<DFSZTaxret>();
                ZFormSumReturn.ZFormTurnOverRet = new List<DFSZTurnoverret>();


                // ZREPHEAD data
                Tin = XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/TIN");
                // Uid and DBId are both set from UID, and only when it parses as a Guid. Otherwise
                // both keep their previous values.
                if (Guid.TryParse(zDoc.SelectSingleNode(@"/ZREP/ZREPHEAD/UID")?.FirstChild?.Value, out var zUid))
                {
                    Uid = DBId = zUid;
                }
                Ipn = XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/IPN");
                OrgName = XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/ORGNM");
                PointName = XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/POINTNM");
                PointAddr = XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/POINTADDR");
                var zOrderTime = XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/ORDERTIME");
                // ParseExact throws when ORDERDATE or ORDERTIME is not exactly in the ddMMyyyy or
                // HHmmss form. Nothing here catches that, so the exception leaves the method with
                // the header fields read so far already changed.
                var zOrderDate = DateTime.ParseExact(XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/ORDERDATE"), @"ddMMyyyy", CultureInfo.InvariantCulture);
                var zDateString = zOrderDate.ToString(@"dd-MM-yyyy", CultureInfo.InvariantCulture);
                var zSeparator = @" ";
                // Only the time of day of this parsed value is used. It is joined with the date
                // from ORDERDATE below.
                var zTime = DateTime.ParseExact(zOrderTime, @"HHmmss", CultureInfo.InvariantCulture);
                // The date and time are rebuilt as "dd-MM-yyyy HH:mm:ss" and parsed back in that
                // exact form, whatever the machine's culture.
                var zDateTimeString = zDateString + zSeparator + zTime.ToString(@"HH:mm:ss", CultureInfo.InvariantCulture);
                if (DateTime.TryParseExact(zDateTimeString, @"dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var zOrderTimeAb))
                {
                    OrderDate = zOrderTimeAb;
                }

                // The numeric header fields use TryParse, so a missing or non-numeric value keeps
                // the old value instead of throwing.
                if (long.TryParse(XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/ORDERNUM"), out var zOrderNum))
                {
                    OrderNum = zOrderNum;
                }
                if (long.TryParse(XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/CASHDESKNUM"), out var zCashDeskNum))
                {
                    CashDeskNum = zCashDeskNum;
                }
                if (long.TryParse(XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/CASHREGISTERNUM"), out var zCashRegisterNum))
                {
                    CashRegisterNum = zCashRegisterNum;
                }
                Cashier = XmlUtils.GetXmlNodeVal(zDoc, @"/ZREP/ZREPHEAD/CASHIER");

                // ZREPREALIZ
                var zPath = @"/ZREP/ZREPREALIZ/SUM";
                // A missing SUM becomes "0", so SumReal and TotalSumReal end up 0, not null. Only
                // text that fails to parse leaves them as the new containers hold them. The styles
                // accept a sign, a decimal point and surrounding spaces: " -12.50 " gives -12.5,
                // but "1,234.50" fails.
                if (double.TryParse((zDoc.SelectSingleNode(zPath)?.FirstChild?.Value ?? @"0"), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var zDblSumReal))
                {
                    ZFormPay.SumReal = (decimal?)zDblSumReal;
                    ZFormSumReal.TotalSumReal = (decimal)zDblSumReal;
                }
                zPath = @"/ZREP/ZREPREALIZ/ORDERSCNT";
                // A missing count reads as 0. int.TryParse here uses the current culture and
                // default integer styles.
                if (int.TryParse((zDoc.SelectSingleNode(zPath)?.FirstChild?.Value ?? @"0"), out var zIntOrderCount))
                {
                    OrderCount = zIntOrderCount;
                }


                // ZREPRETURN
                zPath = @"/ZREP/ZREPRETURN/SUM";
                // The return total is stored twice, as ZFormSumReturn.TotalSumRet and
                // ZFormPay.SumRet. As with sales, a missing element gives 0.
                if (double.TryParse((zDoc.SelectSingleNode(zPath)?.FirstChild?.Value ?? @"0"), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var zDblSumRet))
                {
                    ZFormSumReturn.TotalSumRet = (decimal)zDblSumRet;
                    ZFormPay.SumRet = (decimal?)zDblSumRet;
                }
                zPath = @"/ZREP/ZREPRETURN/ORDERSCNT";
                if (int.TryParse((zDoc.SelectSingleNode(zPath)?.FirstChild?.Value ?? @"0"), out var zIntOrderExpCount))
                {
                    OrderExpCount = zIntOrderExpCount;
                }

                // ZREPBODY
                zPath = @"/ZREP/ZREPBODY/SERVICEINPUT";
                // Service amounts follow the same rules as the sums: a missing element gives 0,
                // and unparsable text leaves the previous value.
                if (double.TryParse((zDoc.SelectSingleNode(zPath)?.FirstChild?.Value ?? @"0"), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var zDblServiceInput))
                {
                    ServiceInput = (decimal?)zDblServiceInput;
                }
                zPath = @"/ZREP/ZREPBODY/SERVICEOUTPUT";
                if (double.TryParse((zDoc.SelectSingleNode(zPath)?.FirstChild?.Value ?? @"0"), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var zDblServiceOutput))
                {
                    ServiceOutput = (decimal?)zDblServiceOutput;
                }

                #region Section ZReport pay\sum [REAL]
                // Each sale payment row becomes a DFSZRealiz. A missing code or name becomes an
                // empty string, and a missing SUM becomes 0.
                zPath = @"/ZREP/ZREPREALIZ/PAYFORMS/ROW";
                var zNodes = zDoc.SelectNodes(zPath);
                if (zNodes != null && zNodes.Count > 0)
                {
                    foreach (XmlNode zNode in zNodes)
                    {
                        // Each row is parsed inside its own try. A row whose SUM cannot be parsed
                        // is dropped while the other rows are still added.
                        try
                        {
                            var zPayformCode = zNode[@"PAYFORMCD"]?.FirstChild?.Value ?? "";
                            var zPayformName = zNode[@"PAYFORMNM"]?.FirstChild?.Value ?? "";
                            // Unlike WriteXml, rows with a zero or negative sum are kept here.
                            var zDblPayout = double.Parse(zNode[@"SUM"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            ZFormPay.ZFormRealiz.Add(new DFSZRealiz { CodePayReal = zPayformCode, FormPayReal = zPayformName, SumPayReal = (decimal?)zDblPayout });
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                #endregion
                #region Section ZReport pay\sum [RETURN]
                // Return payment rows are parsed the same way into ZFormPay.ZFormReturn, again
                // skipping any row that throws.
                zPath = @"/ZREP/ZREPRETURN/PAYFORMS/ROW";
                zNodes = zDoc.SelectNodes(zPath);
                if (zNodes != null && zNodes.Count > 0)
                {
                    foreach (XmlNode zNode in zNodes)
                    {
                        try
                        {
                            var zPayformCode = zNode[@"PAYFORMCD"]?.FirstChild?.Value ?? "";
                            var zPayformName = zNode[@"PAYFORMNM"]?.FirstChild?.Value ?? "";
                            var zDblPayout = double.Parse(zNode[@"SUM"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            ZFormPay.ZFormReturn.Add(new DFSZRet { CodePayRet = zPayformCode, FormPayRet = zPayformName, SumPayRet = (decimal?)zDblPayout });
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                #endregion

                #region Section ZReport tax\sum [REAL]
                // Each sale tax row becomes a DFSZTax. Any parse failure in a field drops only
                // that row.
                zPath = @"/ZREP/ZREPREALIZ/TAXES/ROW";
                zNodes = zDoc.SelectNodes(zPath);
                if (zNodes != null && zNodes.Count > 0)
                {
                    foreach (XmlNode zNode in zNodes)
                    {
                        try
                        {
                            // TYPE must be an integer in the invariant form int.Parse accepts. A
                            // missing TYPE becomes tax code 0.
                            var zTaxCode = int.Parse(zNode[@"TYPE"]?.FirstChild?.Value ?? "0");
                            var zTaxName = zNode[@"NAME"]?.FirstChild?.Value ?? "";
                            // The letter is upper-cased with the current culture. A missing letter
                            // becomes a single space.
                            var zLetter = (zNode[@"LETTER"]?.FirstChild?.Value ?? " ").ToUpper();
                            var zTaxPrc = double.Parse(zNode[@"PRC"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            // SIGN must read "true" or "false", in any letter case, or be absent.
                            // Any other text throws and drops the row.
                            var zTaxSign = bool.Parse(zNode[@"SIGN"]?.FirstChild?.Value ?? "false");
                            var zTaxTurnover = double.Parse(zNode[@"TURNOVER"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            var zTaxSourceSum = double.Parse(zNode[@"SOURCESUM"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            var zTaxSum = double.Parse(zNode[@"SUM"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            ZFormSumReal.ZFormTax.Add(new DFSZTax
                            {
                                TaxName = zTaxName,
                                TaxCode = zTaxCode,
                                TaxPrc = (decimal?)zTaxPrc,
                                TurnOver = (decimal?)zTaxTurnover,
                                SourceSum = (decimal?)zTaxSourceSum,
                                TaxTotal = (decimal?)zTaxSum,
                                Letter = zLetter
                            });
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                #endregion

                #region Section ZReport tax\sum [RETURN]
                // Return tax rows follow the same per-field rules and go into
                // ZFormSumReturn.ZFormTaxRet as DFSZTaxret.
                zPath = @"/ZREP/ZREPRETURN/TAXES/ROW";
                zNodes = zDoc.SelectNodes(zPath);
                if (zNodes != null && zNodes.Count > 0)
                {
                    foreach (XmlNode zNode in zNodes)
                    {
                        try
                        {
                            var zTaxCode = int.Parse(zNode[@"TYPE"]?.FirstChild?.Value ?? "0");
                            var zTaxName = zNode[@"NAME"]?.FirstChild?.Value ?? "";
                            var zLetter = (zNode[@"LETTER"]?.FirstChild?.Value ?? " ").ToUpper();
                            var zTaxPrc = double.Parse(zNode[@"PRC"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            var zTaxSign = bool.Parse(zNode[@"SIGN"]?.FirstChild?.Value ?? "false");
                            var zTaxTurnover = double.Parse(zNode[@"TURNOVER"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            var zTaxSum = double.Parse(zNode[@"SUM"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            var zTaxSourceSum = double.Parse(zNode[@"SOURCESUM"]?.FirstChild?.Value ?? "0", NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                            ZFormSumReturn.ZFormTaxRet.Add(new DFSZTaxret
                            {
                                TaxCodeRet = zTaxCode,
                                TaxNameRet = zTaxName,
                                TaxLetterRet = zLetter,
                                TaxPrcRet = (decimal?)zTaxPrc,
                                TaxTurnOverRet = (decimal?)zTaxTurnover,
                                TaxSourceSum = (decimal?)zTaxSourceSum,
                                TaxTotalRet = (decimal?)zTaxSum
                            });
                        }
                        catch (Exception)
                        {

                        }

                    }
                }
                #endregion


            }
        }

        /// <summary>
        /// Builds a ZReport-type Report from the properties and the nested containers. It returns
        /// null, after logging, when any step throws.
        /// </summary>
        public Report MapToZReport()
        {
            var zResult = new Report();
            // Everything that can throw, including the casts and int.Parse of payment codes, sits
            // in this try, so a single bad row makes the whole result null.
            try
            {
                // The Report's ID and DBId both take DBId. FillFromXml sets DBId equal to the
                // parsed UID.
                zResult.ID = DBId;
                zResult.DBId = DBId;
                zResult.AdditionalInfo = new DocumentAdditionalInfo();
                zResult.AdditionalInfo.Tin = Tin;
                zResult.AdditionalInfo.Ipn = Ipn;
                zResult.AdditionalInfo.CashDeskNum = CashDeskNum;
                // A null fiscal number is mapped to 0.
                zResult.AdditionalInfo.CashRegisterNum = CashRegisterNum ?? 0;
                zResult.AdditionalInfo.FirmName = OrgName;
                zResult.AdditionalInfo.Cashier = Cashier;
                zResult.AdditionalInfo.PointAddr = PointAddr;
                zResult.AdditionalInfo.PointName = PointName;
                zResult.ShiftId = ShiftId;
                zResult.Type = ReportType.ZReport;
                zResult.OrderDate = OrderDate;
                zResult.OrderNum = OrderNum;
                zResult.OrderTaxNum = OrderTaxNum;
                // OrderLast is set to 0 here whatever the property holds.
                zResult.OrderLast = 0;
                zResult.ServiceInput = ServiceInput;
                zResult.ServiceOutput = ServiceOutput;

                // CalculateTaxes fills a separate Report, zTotal, for the shift. zTotal is then
                // passed with each rate to Store.ReassignTurnover, but it is not part of the
                // returned Report.
                var reportEngine = ServiceLocator.Get<IReportEngine>();
                var zTotal = new Report();
                reportEngine.CalculateTaxes(ShiftId, zTotal);

                // Sales are mapped only when SumReal is non-null. After FillFromXml it is 0 rather
                // than null when ZREPREALIZ is absent, so this block then runs with empty lists.
                if (ZFormPay?.SumReal != null)
                {
                    zResult.SumReal = ZFormPay?.SumReal;
                    zResult.OrderCount = OrderCount;

                    foreach (var pay in ZFormPay.ZFormRealiz)
                    {

                        // The text code is parsed as an integer and cast to PaymentType, so "1"
                        // becomes (PaymentType)1. A null code counts as 0, while an empty or
                        // non-numeric code throws and makes the method return null.
                        var zPay = new ReceiptPay((PaymentType)int.Parse(pay.CodePayReal ?? "0"), LANLARELCheckDocumentSubType.CheckGoods)
                        {
                            TotalSum = pay.SumPayReal ?? 0
                        };
                        zResult.Payments.Add(zPay);
                    }

                    if (ZFormSumReal?.ZFormTax != null)
                    {
                        // TaxSumReal is reset to 0 only when the tax list exists, then adds up
                        // each row's Sum. Rows with 20.00 and 3.50 give 23.50.
                        zResult.TaxSumReal = 0;
                        foreach (var tax in ZFormSumReal.ZFormTax)
                        {
                            var rate = new Rate
                            {
                                TypeID = (RateType)tax.TaxCode,
                                Letter = tax.Letter,
                                Amount = tax.TaxPrc
                            };
                            var receiptRate = new ReceiptRate(rate, LANLARELCheckDocumentSubType.CheckGoods)
                            {
                                Turnover = tax.TurnOver ?? 0,
                                SourceSum = tax.SourceSum,
                                Sum = tax.TaxTotal ?? 0
                            };
                            // receiptRate.Sum is already TaxTotal with null replaced by 0, so rows
                            // without a total add nothing.
                            zResult.TaxSumReal = zResult.TaxSumReal + receiptRate.Sum;
                            zResult.RateSummaries.Add(receiptRate);

                            // Each sale rate is passed to ReassignTurnover with the CheckGoods
                            // subtype, together with zTotal.
                            Store.ReassignTurnover(zTotal,
                                LANLARELCheckDocumentSubType.CheckGoods, rate, receiptRate);
                        }
                    }
                }

                // Returns are handled the same way as sales, under the CheckReturn subtype, when
                // SumRet is non-null.
                if (ZFormPay?.SumRet != null) 
                {
                    zResult.SumRet = ZFormPay.SumRet;
                    zResult.OrderExpCount = OrderExpCount;

                    if (ZFormSumReturn?.ZFormTaxRet != null)
                    {
                        zResult.TaxSumRet = 0;
                        foreach (var taxret in ZFormSumReturn.ZFormTaxRet)
                        {
                            var rate = new Rate
                            {
                                TypeID = (RateType)taxret.TaxCodeRet,
                                Letter = taxret.TaxLetterRet,
                                Amount = taxret.TaxPrcRet
                            };
                            // Return rates mirror the sale rates: turnover and sum default to 0,
                            // and SourceSum is passed through as it is, null included.
                            var receiptRate = new ReceiptRate(rate, LANLARELCheckDocumentSubType.CheckReturn)
                            {
                                Turnover = taxret.TaxTurnOverRet ?? 0,
                                SourceSum = taxret.TaxSourceSum,
                                Sum = taxret.TaxTotalRet ?? 0
                            };
                            zResult.TaxSumRet = zResult.TaxSumRet + receiptRate.Sum;
                            zResult.RateSummaries.Add(receiptRate);

                            Store.ReassignTurnover(zTotal,
                                LANLARELCheckDocumentSubType.CheckReturn, rate, receiptRate);

                        }
                    }
                    // Return payments are mapped after the return tax rows, so on each side the
                    // Payments list holds sale entries before return entries.
                    if (ZFormPay?.ZFormReturn != null)
                    {
                        foreach (var payRet in ZFormPay.ZFormReturn)
                        {

                            // CodePayRet has no fallback here. A null or non-numeric code throws,
                            // and the whole mapping returns null.
                            var zPayRet = new ReceiptPay((PaymentType)int.Parse(payRet.CodePayRet),
                                LANLARELCheckDocumentSubType.CheckReturn)
                            {
                                TotalSum = payRet.SumPayRet ?? 0
                            };
                            zResult.Payments.Add(zPayRet);
                        }
                    }
                }
            }
            catch (Exception zEx)
            {
                // The exception is logged and swallowed, and callers get null instead of a partly
                // filled Report.
                Logger.LogException(zEx);
                return null;
            }
            return zResult;
        }
        
    }
}
