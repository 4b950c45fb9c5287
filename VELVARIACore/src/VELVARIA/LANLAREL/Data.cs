/*
 * Holds the data shapes used when sending documents to and reading replies from the LANLAREL side.
 * LANLARELTicket does the only real work here: ReadBytes loads a reply XML whose root is TICKET,
 * fills the ticket's own fields and builds one LANLARELTicketRows per row error, and ToString
 * joins those error texts into one message. DFSRROState copies an OFFLINE_SESSION_INFO into a
 * standalone object. The other classes are plain property bags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.XPath;
using VELVARIA.Core.Models;

namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Wraps a raw byte payload, set once in the constructor and read-only afterwards.
    /// </summary>
    public class LANLARELPackage
    {
        public LANLARELPackage(byte[] d)
        {
            Data = d;
        }

        public byte[] Data { get; }
    }

    public class LANLARELPackageResp
    {
        public long OfflineSessionId { get; set; }
        public long OfflineSeed { get; set; }
    }

    /// <summary>
    /// One row-level error taken from a TICKET/ROWSERRORS/ROW element by LANLARELTicket.ReadBytes.
    /// </summary>
    public class LANLARELTicketRows
    {
        public int ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }

    /// <summary>
    /// Reply ticket for one sent document; ReadBytes fills only the fields the XML carries and
    /// leaves the rest, such as ORDERDATE, OrderNum, Sent and XML, to the caller.
    /// </summary>
    public class LANLARELTicket
    {
        public int Ver { get; set; }
        public Guid Uid { get; set; }
        public DateTime ORDERDATE { get; set; }
        public long OrderNum { get; set; }
        public string OrderTaxNum { get; set; }
        public long? OfflineSessionId { get; set; }
        public long? OfflineSeed { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public bool Sent { get; set; }
        public byte[] XML { get; set; }

        public List<LANLARELTicketRows> Rows { get; set; }
        public LANLARELPackageResp PackResp { get; set; }

        /// <summary>
        /// Any nonzero code counts as an error, negative ones included.
        /// </summary>
        public bool IsError => ErrorCode != 0;

        /// <summary>
        /// Parses the reply bytes in place. Fields whose element is absent keep their previous
        /// values, and rows are added to any list already present. A malformed XML, or a UID or
        /// ERRORCODE that is empty or not parsable, throws instead of returning.
        /// </summary>
        public void ReadBytes(byte[] data)
        {
            // Подключаем XML для поиска
            var xml = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities named in the reply are not fetched
            // while loading.
            xml.XmlResolver = null;
            using (var stream = new MemoryStream(data))
            {
                xml.Load(stream);
            }

            // Looks only for a root element named TICKET; any other root leaves the object
            // unchanged.
            var ticketMain = xml.SelectSingleNode("TICKET");

            if (ticketMain == null)
                return;

            foreach (System.Xml.XmlNode node in ticketMain.ChildNodes)
            {
                // Skips whitespace, comments and other non-element children so that only named
                // elements reach the switch.
                if (node.NodeType != System.Xml.XmlNodeType.Element) continue;

                // Names are matched case-sensitively, and unknown elements are ignored.
                switch (node.Name)
                {
                    case "UID":
                        // An empty element has no FirstChild, so the text becomes empty and
                        // Guid.Parse throws a FormatException.
                        Uid = Guid.Parse(node.FirstChild?.Value ?? string.Empty);
                        break;
                    case "ERRORCODE":
                        ErrorCode = int.Parse(node.FirstChild?.Value ?? string.Empty);
                        break;
                    case "ERRORTEXT":
                        ErrorText = node.FirstChild?.Value ?? string.Empty;
                        break;
                    case "ORDERTAXNUM":
                        OrderTaxNum = node.FirstChild?.Value ?? string.Empty;
                        break;
                    case "OFFLINESESSIONID":
                        // TryParse returns false for null or bad text, so an empty or non-numeric
                        // value leaves the nullable id as it was instead of throwing.
                        if (long.TryParse(node.FirstChild?.Value, out var r))
                        {
                            OfflineSessionId = r;
                        }

                        break;
                    case "OFFLINESEED":
                        if (long.TryParse(node.FirstChild?.Value, out var s))
                        {
                            OfflineSeed = s;
                        }

                        break;
                }
            }

            // Row errors are read in a second pass by absolute path, not from the loop above.
            var ticketRows = xml.SelectNodes("TICKET/ROWSERRORS/ROW");

            if (ticketMain == null)
                return;

            foreach (System.Xml.XmlNode row in ticketRows)
            {
                if (row.ChildNodes == null) continue;
                var rowTicketRows = new LANLARELTicketRows();
                foreach (System.Xml.XmlNode node in row.ChildNodes)
                {
                    if (node.NodeType != System.Xml.XmlNodeType.Element) continue;

                    switch (node.Name)
                    {
                        case "ERRORCODE":
                            rowTicketRows.ErrorCode = int.Parse(node.FirstChild?.Value ?? string.Empty);
                            break;
                        case "ERRORTEXT":
                            rowTicketRows.ErrorText = node.FirstChild?.Value ?? string.Empty;
                            break;
                    }
                }

                // The list is created only when the first row is found, so Rows stays null when
                // the reply has no row errors.
                if (Rows == null) Rows = new List<LANLARELTicketRows>();
                Rows.Add(rowTicketRows);
            }
        }

        /// <summary>
        /// Returns an empty string when IsError is false, even if texts are present. Otherwise the
        /// result is the ticket text followed by each row text on its own line: ErrorText "A" with
        /// rows "B" and "C" gives "A", "B", "C" on three lines.
        /// </summary>
        public override string ToString()
        {
            var res = new StringBuilder();

            if (!IsError) return string.Empty;
            if (!string.IsNullOrWhiteSpace(ErrorText))
                res.Append(ErrorText);

            if (Rows != null)
            {
                foreach (var lanlarelTicketRows in Rows)
                {
                    // The separator goes only after existing text, so a blank ticket text does not
                    // produce a leading empty line.
                    if (res.Length > 0)
                        res.Append(Environment.NewLine);
                    res.Append(lanlarelTicketRows.ErrorText);
                }
            }

            return res.ToString();
        }
    }

    public class DFSRROState
    {
        public DFSRROState()
        {
        }

        /// <summary>
        /// A null source yields an object with all defaults: zero ids and numbers, null durations
        /// and state.
        /// </summary>
        public DFSRROState(OFFLINE_SESSION_INFO ofsi)
        {
            if (ofsi == null) return;
            ID = ofsi.ID;
            SEED = ofsi.SEED;
            NEXTLOCALNUM = ofsi.NEXTLOCALNUM;
            NEXTOFFLINELOCALNUM = ofsi.NEXTOFFLINELOCALNUM;
            DURATION = ofsi.DURATION;
            MONTHLYDURATION = ofsi.MONTHLYDURATION;
            RROSTATE = ofsi.RROSTATE;
        }

        /// <summary>
        /// Оффлайн ID
        /// </summary>
        public long ID { get; set; }

        /// <summary>
        /// Seed
        /// </summary>
        public long SEED { get; set; }

        /// <summary>
        /// Локальный номер документа
        /// </summary>
        public long NEXTLOCALNUM { get; set; }

        /// <summary>
        /// Локальный оффлайн номер документа
        /// </summary>
        public long NEXTOFFLINELOCALNUM { get; set; }

        /// <summary>
        /// Длительность оффлайн-сессии (в днях). Не более 30 дней, указать 0 - для бессрочной сессии. 
        /// </summary>
        public int? DURATION { get; set; }

        /// <summary>
        /// Размер помесячной оффлайн-сессии (в днях). 
        /// Если задано, то ежемесячно длительность устанавливается в соответствии с данным параметром.
        /// </summary>
        public int? MONTHLYDURATION { get; set; }

        /// <summary>
        ///  Состояние параметров регистрации РРО в ДФС.
        /// </summary>
        public string RROSTATE { get; set; }
    }

    public class LANLARELChecTaxZ
    {
        public LANLARELChecTaxZ()
        {
        }

        public int TAXID { get; set; }
        public int DOCSUBTYPE { get; set; }
        public RateType RATETYPE { get; set; }

        public string TAXCODE { get; set; }
        public decimal TAXPRC { get; set; }
        public decimal? TURNOVER { get; set; }
        public decimal? DISCOUNTSUM { get; set; }
        public decimal? REMOVEDTAXES { get; set; }
        public decimal? TOTALSUM { get; set; }
        public decimal? TAXSUM { get; set; }
        public int ORDERCOUNT { get; set; }
        public int ORDERNUM { get; set; }
        public decimal? OLDSOURCESUM { get; set; }
    }

    public class LANLARELCheckTotals
    {
        public int DOCSUBTYPE { get; set; }
        public int ORDERCOUNT { get; set; }
        public int ORDERNUM { get; set; }
    }

    public class LANLARELChecPayZ
    {
        public LANLARELChecPayZ()
        {
        }

        public int DOCSUBTYPE { get; set; }
        public PaymentType PAYMENTFORM { get; set; }
        public PaymentSubType? PAYSUBTYPE { get; set; }
        public decimal? TOTALSUM { get; set; }
    }

    /// <summary>
    /// One document queued for packing, carrying its identifiers, the shift it belongs to and its
    /// serialized XML bytes.
    /// </summary>
    public class LANLARELDocToPack
    {
        public LANLARELDocToPack()
        {
        }

        public int DOCCLASS { get; set; }
        public long DOCTYPE { get; set; }
        public long ORDERNUM { get; set; }
        public Guid UID { get; set; }
        public Guid ShiftID { get; set; }
        public byte[] XML { get; set; }
    }
}
