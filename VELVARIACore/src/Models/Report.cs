using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using SQLite;
using VELVARIA.Core.Models.Domain;

namespace VELVARIA.Core.Models
{
	/// <summary>
	/// Daily (Z) or interim (X) shift report. Most header values come from AdditionalInfo, so most
	/// of those getters throw when it is null. The constructors here always set it except the
	/// parameterless one.
	/// </summary>
	public class Report : ModelWithGUID, ISyncModel
	{
		#region Properties
		/// <summary>
		/// Payments of the report
		/// </summary>
		[Ignore]
		public List<ReceiptPay> Payments { get; set; }

		/// <summary>
		/// Tax rate summaries of the report
		/// </summary>
		[Ignore]
		public List<ReceiptRate> RateSummaries { get; set; }

		/// <summary>
		/// Report type
		/// </summary>
		[JsonProperty("type")]
		public ReportType Type { get; set; }

		/// <summary>
		/// Shift identifier
		/// </summary>
		[JsonProperty("shiftid")]
		public Guid ShiftId { get; set; }

		/// <summary>
		/// UTC date
		/// </summary>
		[JsonProperty("orderdate")]
		public DateTime OrderDate { get; set; }

		/// <summary>
		/// Number of cash register
		/// </summary>
		[JsonProperty("ordernum")]
		public long OrderNum { get; set; }

		/// <summary>
		/// Fiscal number
		/// </summary>
		[JsonProperty("ordertaxnum")]
		public string OrderTaxNum { get; set; }

		/// <summary>
		/// Общая сумма реализации в гривнах в копейках
		/// </summary>
        [JsonProperty("sumreal")]
		public decimal? SumReal { get; set; }

		/// <summary>
		/// Общая сумма возвратов в гривнах в копейках
		/// </summary>
        [JsonProperty("sumret")]
		public decimal? SumRet { get; set; }

        /// <summary>
        /// Tax amount for the sales side, kept separately from the sales total in SumReal.
        /// </summary>
        [JsonProperty("taxsumreal")]
		public decimal? TaxSumReal { get; set; }

        /// <summary>
        /// Tax amount for the returns side, kept separately from the returns total in SumRet.
        /// </summary>
        [JsonProperty("taxsumret")]
		public decimal? TaxSumRet { get; set; }
		
        /// <summary>
        /// Cash put into the drawer as a service deposit during the shift. Null is treated as 0
        /// both in SumCash and in the XML.
        /// </summary>
        [JsonProperty("serviceinput")]
		public decimal? ServiceInput { get; set; }

        /// <summary>
        /// Cash taken out of the drawer as a service withdrawal. Null is treated as 0 both in
        /// SumCash and in the XML.
        /// </summary>
        [JsonProperty("serviceoutput")]
		public decimal? ServiceOutput { get; set; }

		/// <summary>
		/// Количество реалізованих товарних чеків
		/// </summary>
        [JsonProperty("ordercount")]
		public int OrderCount { get; set; }

		/// <summary>
		/// Количество возвращенных товарных чеков
		/// </summary>
        [JsonProperty("orderexpcount")]
		public int OrderExpCount { get; set; }

		/// <summary>
		/// ID of last processed document (receipt or currency operation)
		/// </summary>
        [JsonProperty("orderlast")]
		public int OrderLast { get; set; }

		/// <summary>
		/// Идентификатор таблицы t_OFLS
		/// </summary>
        [JsonProperty("oflsid")]
		public long? OFLSID { get; set; }

		/// <summary>
		/// Indicate document is already sent to server
		/// if not - it may be treated as "new" even if it's filled already
		/// </summary>
		[JsonProperty("sent")]
		public bool Sent { get; set; }

		/// <summary>
		/// Lifecycle state of the document. It starts as Preparing in the parameterless
		/// constructor.
		/// </summary>
		[JsonProperty("status")]
		public DocumentStatus Status { get; set; }

		/// <summary>
		/// Serialized XML representation
		/// </summary>
		[JsonProperty("xml")]
		public byte[] XML { get; set; }

		/// <summary>
		/// Comment
		/// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Origin of the document. Nothing in this class sets it.
        /// </summary>
        [JsonProperty("source")]
		public DocumentSource Source { get; set; } 

		[Ignore]
		[JsonIgnore]
		public decimal? SumCash
		{
			get
			{
				// Cash in the drawer: cash sales minus cash returns, plus deposits, minus
				// withdrawals. Example: sales 500, returns 50, deposit 100, withdrawal 30 gives
				// 520. A null Payments list counts as 0.
				var sumReal = Payments?.Where(x => x.PaymentFormID == PaymentType.Cash && x.ReceiptType == LANLARELCheckDocumentSubType.CheckGoods).Sum(x => x.TotalSum);
				var sumRet = Payments?.Where(x => x.PaymentFormID == PaymentType.Cash && x.ReceiptType == LANLARELCheckDocumentSubType.CheckReturn).Sum(x => x.TotalSum);
				return (sumReal ?? 0) - (sumRet ?? 0) + (ServiceInput ?? 0) - (ServiceOutput ?? 0);
			}
		}

		[Ignore]
		[JsonIgnore]
		public DateTime? ArchiveDate
		{
			get 
			{
				// Reports never carry an archive date.
				return null;
			}
		}

		/// <summary>
		/// Additional data, needed for Printing or sent to server
		/// Serialized into XMLtype column
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public DocumentAdditionalInfo AdditionalInfo { get; set; }

		/// <summary>
		/// Regestration number of Z report. Will be filled of off-line mode.
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public string RegNumAuto { get; set; }

		/// <summary>
		/// Shows that Z-report is present on off-line fiscal drive
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public bool Present { get; set; }
		
		/// <summary>
		/// Версія формату
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public int Ver { get; }
		
		/// <summary>
		/// Unique identifier of the remote db instance
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public Guid? DBId { get; set; }
		/// <summary>
		///Номер РРО - беру из этого отчета, если он есть, или из xml
		/// </summary> 
        [Ignore]
		[JsonIgnore]
		public long CashDeskNum { get { return AdditionalInfo.CashDeskNum; } }

		/// <summary>
		/// Фискальный номер, он же NUM_FISCAL в таблице ПРРО.
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public long CashRegisterNum { get { return AdditionalInfo.CashRegisterNum; } }

		/// <summary>
		///Имя кассира 
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public string Cashier 
		{
			// Returns null when AdditionalInfo is missing, unlike the neighbouring getters, which
			// throw.
			get 
			{
				return AdditionalInfo?.Cashier;
			}
			set
			{
				// Empty values and a missing AdditionalInfo are ignored, so an existing cashier
				// name is never cleared.
				if (!string.IsNullOrEmpty(value) && AdditionalInfo != null)
					AdditionalInfo.Cashier = value;
			}
		}
		/// <summary>
		/// ТИН из xml
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public string Tin { get { return AdditionalInfo.Tin; } }
		
		/// <summary>
		/// ИПН из xml
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public string Ipn { get { return AdditionalInfo.Ipn; } }

		/// <summary>
		/// Название организации
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public string OrgName { get { return AdditionalInfo.FirmName; } }

		/// <summary>
		/// Точка реализации
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public string PointName { get { return AdditionalInfo.PointName; } }

		/// <summary>
		/// Адрес точки реализации
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public string PointAddr { get { return AdditionalInfo.PointAddr; } }

		/// <summary>
		/// UID, e.g. Token
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public Guid Uid { get { return ID; } }

		/// <summary>
		/// Признак тестового документа - не будет получен на фискализацию. Использовать нельзя, только для плагинов
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public bool TestMode { get; set; }

		/// <summary>
		/// Призначено для надрукування на касовому апараті під час реєстрації Z- або X-звіту в автономному режимі
		/// </summary>
        [Ignore]
		[JsonIgnore]
		public bool Offline { get; set; }

		/// <summary>
		/// Код попереднього документу для рангового хешу
		/// </summary> 
		[Ignore]
		[JsonIgnore]
		public string PrevDocHash { get; set; }

		[Ignore]
		[JsonIgnore]
		public string TypeName
		{
			get
			{
				// Only Z and X reports have a printable name; every other type gives an empty
				// string.
				switch (Type)
				{
					case ReportType.ZReport:
						return "Z-ЗВІТ";
					case ReportType.XReport:
						return "X-ЗВІТ";
				}
				return string.Empty;
			}
		}

		#endregion
		#region Constructors

		/// <summary>
		/// Private constructor.
		/// Z-report is created in database and filled with additional info (additional data will be retreived from DB)
		/// </summary>
		private Report(TaxObjectItem taxItem, TransactionsRegistrarItem rro)
			: this()
		{
			// Кассир в свойствах документа ОДП заменен на кассира входа в БД контура.
			AdditionalInfo = new DocumentAdditionalInfo
			{
				Tin = taxItem?.Tin,
				Ipn = taxItem?.Ipn ?? string.Empty,
				FirmName = taxItem?.OrgName,
				PointName = taxItem?.Name,
				PointAddr = taxItem?.Address,
				CashDeskNum = (long)rro?.NumLocal,
				CashRegisterNum = rro.NumFiscal,
				Cashier = LANLARELApi.GetCashier()
			};

			// Defaults to a Z report. The callers may keep this or overwrite it.
			Type = ReportType.ZReport;
		}

		/// <summary>
		/// Creation from Shift.Z-report is created in database and filled with additional info (additional data will be retreived from DB)
		/// This one is used for inserted into DB.
		/// </summary>
		public Report(Shift shift, TaxObjectItem taxItem, TransactionsRegistrarItem rro)
			: this(taxItem, rro)
		{
			// Names taken from the shift override the tax-object values set by the chained
			// constructor, even when the shift values are empty. Empty ones are refilled from the
			// stored shift below.
			AdditionalInfo.FirmName = shift.FirmName;
			AdditionalInfo.PointAddr = shift.BusinessUnitAddress;
			AdditionalInfo.PointName = shift.BusinessUnitName;
			AdditionalInfo.Cashier = shift.CashierName;
			ShiftId = shift.ID;

			// sync offline result, otherwise additional data will be retreived
			if (String.IsNullOrEmpty(AdditionalInfo.Tin))
			{
				// Only reached when TIN is missing. The stored shift then fills TIN and any
				// still-empty name, address or cashier.
				var dbsh = Store.GetShift(ShiftId);
				AdditionalInfo.Tin = dbsh?.TaxTin;
				if (String.IsNullOrEmpty(AdditionalInfo.FirmName))
					AdditionalInfo.FirmName = dbsh?.TaxFirmName;
				if (String.IsNullOrEmpty(AdditionalInfo.PointAddr))
					AdditionalInfo.PointAddr = dbsh?.TaxAddress;
				if (String.IsNullOrEmpty(AdditionalInfo.PointName))
					AdditionalInfo.PointName = dbsh?.TaxName;
				if (String.IsNullOrEmpty(AdditionalInfo.Cashier))
					AdditionalInfo.Cashier = dbsh?.OperNAME;
			}
		}

		/// <summary>
		/// Creation from Firm and Cash Register.Z-report is created in database and filled with additional info
		/// This one is used for inserted into DB.
		/// </summary>
		public Report(ReportType type, Firm firm, Rro cashRegister, Shift shift)
			: this()
		{
			// Local time, even though OrderDate is documented as UTC. WriteXml writes it
			// unconverted.
			OrderDate = DateTime.Now;
			AdditionalInfo = new DocumentAdditionalInfo(firm, cashRegister, shift);
			Type = type;
		}

		public Report()
		{
			// Lists are created empty so that WriteXml and the filters never meet null
			// collections.
			Payments = new List<ReceiptPay>();
			RateSummaries = new List<ReceiptRate>();
			Ver = 1;
			Status = DocumentStatus.Preparing;
		}
		#endregion
		#region Methods
		/// <summary>
		/// Save reprot Data to xml stream. Caller should insure that stream is open and will be closed manually 
		/// </summary>
		public void WriteXml(Stream stream)
		{
			// Encoding is windows-1251 and indentation is 2 spaces. Disposing the writer also
			// closes the stream passed in.
			using (var writer = new XmlTextWriter(stream, Encoding.GetEncoding("windows-1251")))
			{
				writer.Formatting = System.Xml.Formatting.Indented;
				writer.Indentation = 2;

				writer.WriteStartDocument();
				writer.WriteStartElement("ZREP");
				writer.WriteAttributeString("xmlns:xsi", @"http://www.w3.org/2001/XMLSchema-instance");
				writer.WriteAttributeString("xsi:noNamespaceSchemaLocation", @"zrep01.xsd");

				writer.WriteStartElement("ZREPHEAD");
				// Header element order follows the zrep01 schema, so do not reorder.
				writer.WriteElement("UID", Uid);
				writer.WriteElement("TIN", Tin);
				// WriteElementNN is used for IPN and CASHREGISTERNUM, unlike the other fields.
				// Going by its name it may skip null values.
				writer.WriteElementNN("IPN", Ipn);
				writer.WriteElement("ORGNM", OrgName);
				writer.WriteElement("POINTNM", PointName);
				writer.WriteElement("POINTADDR", PointAddr);
				// Date is written as ddMMyyyy and time as HHmmss. Example: 05032024 and 143000.
				writer.WriteElement("ORDERDATE", OrderDate.ToString("ddMMyyyy"));
				writer.WriteElement("ORDERTIME", OrderDate.ToString("HHmmss"));
				writer.WriteElement("ORDERNUM", OrderNum);
				writer.WriteElement("CASHDESKNUM", CashDeskNum);
				writer.WriteElementNN("CASHREGISTERNUM", CashRegisterNum);
				writer.WriteElement("CASHIER", Cashier);
				writer.WriteElement("VER", Ver);
				// ORDERTAXNUM is written only once a fiscal number has been assigned.
				if (!string.IsNullOrWhiteSpace(OrderTaxNum))
					writer.WriteElement("ORDERTAXNUM", OrderTaxNum);

				// if off-line flag is set, next elements should be written 
				if (Offline)
				{
					writer.WriteElement("OFFLINE", "true");
					// PREVDOCHASH chains this document to the previous one and is written only
					// together with OFFLINE.
					writer.WriteElement("PREVDOCHASH", PrevDocHash);
				}

				if (TestMode)
					writer.WriteElement("TESTING", "true");
				
				writer.WriteEndElement();


				// One row counter is shared by both PAYFORMS blocks. It is reset before the
				// returns block, so each block numbers its rows from 1.
				var i = 0;
				// typify 0
				if (SumReal != null)
				{
					writer.WriteStartElement("ZREPREALIZ");
					writer.WriteElementD2NN("SUM", SumReal);
					writer.WriteElement("ORDERSCNT", OrderCount);
					var PaysReal = Payments.Where(p => p.ReceiptType == LANLARELCheckDocumentSubType.CheckGoods).ToList();
					if (PaysReal.Count > 0)
					{
						writer.WriteStartElement("PAYFORMS");
						for (var z = 0; z < PaysReal.Count; z++)
						{
							var pay = PaysReal[z];
							i++;
							writer.WriteStartElement("ROW");
							writer.WriteAttributeString("ROWNUM", i.ToString());
							writer.WriteElement("PAYFORMCD", (int)pay.PaymentFormID);
							writer.WriteElement("PAYFORMNM", pay.PaymentFormName);
							writer.WriteElementD2NN("SUM", pay.TotalSum);
							writer.WriteEndElement();

						}
						writer.WriteEndElement();
					}
					// TAXES rows are numbered from z + 1 and take only the rate summaries for
					// goods receipts.
					var rs = RateSummaries.Where(rs1 => rs1.ReceiptType == LANLARELCheckDocumentSubType.CheckGoods).ToList();
					// This elements is optional and may be missing.
					if (rs.Count > 0)
					{
						writer.WriteStartElement("TAXES");
						for (var z = 0; z < rs.Count; z++)
						{
							var rateSummary = rs[z];
							writer.WriteStartElement("ROW");
							writer.WriteAttributeString("ROWNUM", (z + 1).ToString());
							writer.WriteElement("TYPE", (int)rateSummary.Rate.TypeID);
							writer.WriteElement("NAME", rateSummary.Rate.TypeName);
							writer.WriteElement("LETTER", rateSummary.Rate.Letter);
							writer.WriteElementD2NN("PRC", rateSummary.Rate.Amount);
							writer.WriteElementD2NN("TURNOVER", rateSummary.TotalTurnover);
							writer.WriteElementD2NN("SOURCESUM", rateSummary.SourceSum);
							writer.WriteElementD2NN("SUM", rateSummary.Sum);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}
				//type 1

				if (SumRet != null)
				{
					writer.WriteStartElement("ZREPRETURN");
					writer.WriteElementD2NN("SUM", SumRet);
					writer.WriteElement("ORDERSCNT", OrderExpCount);
					i = 0;
					var PaysRet = Payments.Where(p => p.ReceiptType == LANLARELCheckDocumentSubType.CheckReturn).ToList();
					if (PaysRet.Count > 0)
					{
						writer.WriteStartElement("PAYFORMS");
						for (var z = 0; z < PaysRet.Count; z++)
						{
							var pay = PaysRet[z];
							i++;
							writer.WriteStartElement("ROW");
							writer.WriteAttributeString("ROWNUM", i.ToString());
							writer.WriteElement("PAYFORMCD", (int)pay.PaymentFormID);
							writer.WriteElement("PAYFORMNM", pay.PaymentFormName);
							writer.WriteElementD2NN("SUM", pay.TotalSum);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					var rs = RateSummaries.Where(rs1 => rs1.ReceiptType == LANLARELCheckDocumentSubType.CheckReturn).ToList();
					// This elements is optional and may be missing.
					if (rs.Count > 0)
					{
						writer.WriteStartElement("TAXES");
						for (var z = 0; z < rs.Count; z++)
						{
							var rateSummary = rs[z];
							writer.WriteStartElement("ROW");
							writer.WriteAttributeString("ROWNUM", (z + 1).ToString());
							writer.WriteElement("TYPE", (int)rateSummary.Rate.TypeID);
							writer.WriteElement("NAME", rateSummary.Rate.TypeName);
							writer.WriteElement("LETTER", rateSummary.Rate.Letter);
							writer.WriteElementD2NN("PRC", rateSummary.Rate.Amount);
							writer.WriteElementD2NN("TURNOVER", rateSummary.TotalTurnover);
							writer.WriteElementD2NN("SOURCESUM", rateSummary.SourceSum);
							writer.WriteElementD2NN("SUM", rateSummary.Sum);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				//type 2
				writer.WriteStartElement("ZREPBODY");
				// The body is always written, with 0 for missing service amounts.
				writer.WriteElementD2("SERVICEINPUT", ServiceInput ?? 0);
				writer.WriteElementD2("SERVICEOUTPUT", ServiceOutput ?? 0);
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteEndDocument();
			}
		}

		/// <summary>
		/// Serializes the report to a byte array in the same form as WriteXml. WriteXml closes the
		/// memory stream, but ToArray still works on a closed MemoryStream.
		/// </summary>
		public byte[] WriteByteArray()
		{
			using (var ms = new MemoryStream())
			{
				WriteXml(ms);
				return ms.ToArray();
			}
		}

		#endregion
	}
}
