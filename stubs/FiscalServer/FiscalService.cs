// Stand-in fiscal server's state and rules (see Program.cs): registrars from the seed file, their
// shifts, local and fiscal numbers, documents and offline sessions, and the answers computed from
// them for the commands, documents and packages the core's client sends.
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Xml.Linq;
using VELVARIA.Stubs;

/// <summary>
/// Holds in memory a set of registrars read from the seed JSON, keyed by fiscal number, each with
/// its shifts, documents and current offline session. Command unsigns a JSON request, answers the
/// server state request without a key, and otherwise finds the operator by signing key id before
/// answering queries about objects, operators, a registrar's state, shift totals and documents.
/// Document registers one signed check or Z report and returns a signed ticket, while Package
/// splits a signed, length-prefixed batch of offline documents and registers each in turn. Register
/// enforces the expected local number and the shift's open or closed state, and draws online fiscal
/// numbers from one counter that all registrars share.
/// </summary>
class FiscalService
{
    // Key id the server signs its tickets and document copies with.
    const string ServerKeyId = "FISCAL-SERVER";

    static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    readonly string tin;
    readonly JsonArray operators;
    readonly List<JsonObject> objects = new();
    readonly Dictionary<long, Registrar> registrars = new();
    long lastFiscalNum, lastShiftId, lastOfflineSessionId;

    class Registrar
    {
        public JsonObject TaxObject;
        public long NumFiscal, NumLocal;
        public string Name;
        public bool Closed, OfflineSupported;
        public int? OfflineSessionDuration, OfflineSessionsMonthlyDuration;
        public long NextLocalNum = 1;
        public string LastFiscalNum;
        public List<Shift> Shifts = new();
        public List<Doc> Docs = new();
        public long OfflineSessionId, OfflineSeed, OfflineNextLocalNum;
        // The current offline session's begin document has come in.
        public bool OfflineBegun;
        public Shift OpenShift => Shifts.LastOrDefault(s => s.Closed == null);
    }

    class Shift
    {
        public long Id;
        public string OpenFiscalNum, OpenName, OpenKey, CloseName, CloseKey;
        public DateTime Opened;
        public DateTime? Closed;
        public bool Testing, ZRep;
        public List<Doc> Docs = new();
    }

    class Doc
    {
        public int Class, Type, SubType;  // Class 1 is a Z report (Type -1); Type/SubType as DOCTYPE/DOCSUBTYPE
        public string Uid, NumFiscal;
        public long NumLocal;
        public byte[] Signed, Xml;
        public bool Revoked, Storned;
        public decimal Sum;
        public List<(string Code, string Name, decimal Sum)> Pays = new();
        public List<(int Type, string Name, string Letter, decimal Prc, decimal Turnover, decimal SourceSum, decimal Sum)> Taxes = new();
    }

    public FiscalService(JsonNode seed)
    {
        tin = (string)seed?["Tin"];
        operators = seed?["Operators"]?.AsArray() ?? new JsonArray();
        foreach (JsonObject o in seed?["TaxObjects"]?.AsArray() ?? new JsonArray())
        {
            objects.Add(o);
            foreach (var r in o["TransactionsRegistrars"]?.AsArray() ?? new JsonArray())
            {
                var reg = new Registrar
                {
                    TaxObject = o,
                    NumFiscal = (long)r["NumFiscal"],
                    NumLocal = (long?)r["NumLocal"] ?? 0,
                    Name = (string)r["Name"],
                    Closed = (bool?)r["Closed"] ?? false,
                    OfflineSupported = (bool?)r["OfflineSupported"] ?? true,
                    OfflineSessionDuration = (int?)r["OfflineSessionDuration"],
                    OfflineSessionsMonthlyDuration = (int?)r["OfflineSessionsMonthlyDuration"],
                };
                registrars[reg.NumFiscal] = reg;
                if (reg.OfflineSupported)
                    NewOfflineSession(reg);
            }
        }
    }

    void NewOfflineSession(Registrar reg)
    {
        reg.OfflineSessionId = ++lastOfflineSessionId;
        reg.OfflineSeed = Random.Shared.NextInt64(1, 1L << 40);
        reg.OfflineNextLocalNum = 1;
        reg.OfflineBegun = false;
    }

    static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);

    Registrar FindRegistrar(long numFiscal) =>
        registrars.TryGetValue(numFiscal, out var reg) ? reg
            : throw new Fault(1, $"ПРРО з фіскальним номером {numFiscal} не зареєстрований");

    JsonNode FindOperator(string keyId) =>
        operators.FirstOrDefault(o => string.Equals((string)o["SubjectKeyId"], keyId, StringComparison.OrdinalIgnoreCase))
            ?? throw new Fault(2, $"Відсутній доступ до ПРРО для ключа {keyId}");

    // A tax object as the client's TaxObjectItem, with the operator's chief cashier flag and its
    // registrars (or only the one given).
    JsonNode TaxObjectFor(JsonObject o, JsonNode op, Registrar only = null)
    {
        var item = (JsonObject)o.DeepClone();
        item["ChiefCashier"] = (bool?)op["ChiefCashier"] ?? false;
        item["TransactionsRegistrars"] = new JsonArray(registrars.Values
            .Where(r => r.TaxObject == o && (only == null || r == only))
            .Select(r => (JsonNode)new JsonObject { ["NumFiscal"] = r.NumFiscal, ["NumLocal"] = r.NumLocal, ["Name"] = r.Name, ["Closed"] = r.Closed })
            .ToArray());
        return item;
    }

    static object DocInfo(Doc d) => new
    {
        d.NumFiscal, NumLocal = d.NumLocal.ToString(), DocClass = d.Class, CheckDocType = d.Type, d.Revoked, d.Storned,
    };

    static object Totals(Shift shift)
    {
        var docs = shift.Docs.Where(d => d.Class == 0 && d.Type == 0 && !d.Revoked && !d.Storned).ToList();
        object Part(int subType)
        {
            var part = docs.Where(d => d.SubType == subType).ToList();
            return part.Count == 0 ? null : new
            {
                Sum = part.Sum(d => d.Sum),
                OrdersCount = part.Count,
                PayForm = part.SelectMany(d => d.Pays).GroupBy(p => (p.Code, p.Name))
                    .Select(g => new { PayFormCode = g.Key.Code, PayFormName = g.Key.Name, Sum = g.Sum(p => p.Sum) }),
                Tax = part.SelectMany(d => d.Taxes).GroupBy(t => (t.Type, t.Name, t.Letter, t.Prc))
                    .Select(g => new
                    {
                        g.Key.Type, g.Key.Name, g.Key.Letter, g.Key.Prc,
                        Turnover = g.Sum(t => t.Turnover), SourceSum = g.Sum(t => t.SourceSum), Sum = g.Sum(t => t.Sum),
                    }),
            };
        }
        return new
        {
            Real = Part(0),
            Ret = Part(1),
            ServiceInput = docs.Where(d => d.SubType == 2).Sum(d => d.Sum),
            ServiceOutput = docs.Where(d => d.SubType == 4).Sum(d => d.Sum),
        };
    }

    public byte[] Command(byte[] body)
    {
        // Only the server state request comes unsigned.
        var req = JsonNode.Parse(StandInSigner.Unsign(body, out var keyId) ?? body);
        var command = (string)req["Command"];
        if (command == "ServerState")
            return Json(new { Timestamp = DateTime.Now });
        if (keyId == null)
            throw new Fault(12, "Запит не підписано");
        var op = FindOperator(keyId);
        switch (command)
        {
            case "Objects":
                return Json(new { UID = Guid.NewGuid().ToString(), TaxObjects = objects.Select(o => TaxObjectFor(o, op)) });
            case "Operators":
                return Json(new
                {
                    UID = Guid.NewGuid(),
                    Tin = tin,
                    Operators = operators.Select(o => new
                    {
                        SubjectKeyId = (string)o["SubjectKeyId"], RegNum = (string)o["RegNum"], ChiefCashier = (bool?)o["ChiefCashier"] ?? false,
                    }),
                });
        }

        var reg = FindRegistrar(command is "Check" or "ZRep" ? (long)req["RegistrarNumFiscal"] : (long)req["NumFiscal"]);
        var last = reg.Shifts.LastOrDefault();
        var open = reg.OpenShift;
        switch (command)
        {
            case "TransactionsRegistrarState":
                return Json(new
                {
                    ShiftState = open != null ? 1 : 0,
                    ShiftId = last?.Id ?? 0,
                    ZRepPresent = open?.ZRep ?? false,
                    Name = open?.OpenName,
                    SubjectKeyId = open?.OpenKey,
                    FirstLocalNum = open?.Docs[0].NumLocal ?? reg.NextLocalNum,
                    reg.NextLocalNum,
                    reg.LastFiscalNum,
                    reg.OfflineSupported,
                    ChiefCashier = (bool?)op["ChiefCashier"] ?? false,
                    NextLocalNumForSend = reg.NextLocalNum,
                    OfflineSessionId = reg.OfflineSupported ? reg.OfflineSessionId : (long?)null,
                    OfflineSeed = reg.OfflineSupported ? reg.OfflineSeed : (long?)null,
                    OfflineNextLocalNum = reg.OfflineSupported ? reg.OfflineNextLocalNum : (long?)null,
                    reg.OfflineSessionDuration,
                    reg.OfflineSessionsMonthlyDuration,
                    taxObjectItems = new[] { TaxObjectFor(reg.TaxObject, op, reg) },
                    reg.Closed,
                    Testing = open?.Testing ?? false,
                });
            case "LastShiftTotals":
                return Json(new
                {
                    ShiftState = open != null ? 1 : 0,
                    ZRepPresent = last?.ZRep ?? false,
                    Totals = last == null ? null : Totals(last),
                    Testing = last?.Testing ?? false,
                });
            case "DocumentInfoByLocalNum":
                return Json(DocInfo(reg.Docs.LastOrDefault(d => d.NumLocal == (long)req["NumLocal"])
                    ?? throw new Fault(11, $"Документ з локальним номером {req["NumLocal"]} відсутній")));
            case "Check":
            case "ZRep":
                var doc = reg.Docs.FirstOrDefault(d => d.NumFiscal == (string)req["NumFiscal"] && d.Class == (command == "ZRep" ? 1 : 0))
                    ?? throw new Fault(11, $"Документ з фіскальним номером {req["NumFiscal"]} відсутній");
                return (bool?)req["Original"] == true ? doc.Signed : StandInSigner.Sign(doc.Xml, ServerKeyId);
            case "Shifts":
                var from = DateTime.Parse((string)req["From"], CultureInfo.InvariantCulture);
                var to = DateTime.Parse((string)req["To"], CultureInfo.InvariantCulture);
                return Json(new
                {
                    Shifts = reg.Shifts.Where(s => s.Opened <= to && (s.Closed == null || s.Closed >= from)).Select(s => new
                    {
                        ShiftId = s.Id.ToString(), OpenShiftFiscalNum = s.OpenFiscalNum, Opened = s.Opened.ToString("s"), s.OpenName,
                        OpenSubjectKeyId = s.OpenKey, Closed = s.Closed?.ToString("s"), s.CloseName, CloseSubjectKeyId = s.CloseKey,
                    }),
                });
            case "Documents":
                var shift = reg.Shifts.FirstOrDefault(s => s.Id.ToString() == (string)req["ShiftId"] || s.OpenFiscalNum == (string)req["OpenShiftFiscalNum"]);
                return Json(new { Documents = (shift?.Docs ?? new List<Doc>()).Select(DocInfo) });
        }
        throw new Fault(11, "Невідома команда " + command);
    }

    public byte[] Document(byte[] body)
    {
        var (reg, doc) = Register(body, false);
        var ticket = new XElement("TICKET",
            new XElement("UID", doc.Uid),
            new XElement("ORDERDATE", DateTime.Now.ToString("ddMMyyyy")),
            new XElement("ORDERTIME", DateTime.Now.ToString("HHmmss")),
            new XElement("ORDERNUM", doc.NumLocal),
            new XElement("ORDERTAXNUM", doc.NumFiscal));
        if (reg.OfflineSupported)
            ticket.Add(new XElement("OFFLINESESSIONID", reg.OfflineSessionId), new XElement("OFFLINESEED", reg.OfflineSeed));
        ticket.Add(new XElement("ERRORCODE", 0));
        var ms = new MemoryStream();
        ticket.Save(ms);
        return StandInSigner.Sign(ms.ToArray(), ServerKeyId);
    }

    /// <summary>
    /// A package is the signed concatenation of signed offline documents, each preceded by its
    /// length (4 bytes). The answer is "OK", or the next offline session once the package ended one.
    /// </summary>
    public byte[] Package(byte[] body)
    {
        var data = StandInSigner.Unsign(body, out var keyId) ?? throw new Fault(12, "Пакет не підписано");
        FindOperator(keyId);
        Registrar ended = null;
        for (int pos = 0; pos < data.Length;)
        {
            int length = pos + 4 <= data.Length ? BitConverter.ToInt32(data, pos) : -1;
            if (length < 0 || pos + 4 + length > data.Length)
                throw new Fault(10, "Пошкоджений пакет");
            var (reg, doc) = Register(data[(pos + 4)..(pos + 4 + length)], true);
            if (doc.Type == 103)
                ended = reg;
            pos += 4 + length;
        }
        return ended == null ? Encoding.UTF8.GetBytes("OK") : Json(new { ended.OfflineSessionId, ended.OfflineSeed });
    }

    // Checks one signed CHECK or ZREP document against the registrar's state and registers it:
    // online documents get the next fiscal number, offline ones keep their offline number.
    (Registrar, Doc) Register(byte[] signed, bool offline)
    {
        var xml = StandInSigner.Unsign(signed, out var keyId) ?? throw new Fault(12, "Документ не підписано");
        var root = XDocument.Load(new MemoryStream(xml)).Root;
        bool zrep = root.Name == "ZREP";
        var head = root.Element(zrep ? "ZREPHEAD" : "CHECKHEAD") ?? throw new Fault(9, "Невідомий документ " + root.Name);
        string H(string name) => (string)head.Element(name);

        var reg = FindRegistrar(long.Parse(H("CASHREGISTERNUM")));
        FindOperator(keyId);
        var doc = new Doc
        {
            Class = zrep ? 1 : 0,
            Type = zrep ? -1 : int.Parse(H("DOCTYPE")),
            SubType = int.Parse(H("DOCSUBTYPE") ?? "0"),
            Uid = H("UID"),
            NumLocal = long.Parse(H("ORDERNUM")),
            Signed = signed,
            Xml = xml,
        };
        var date = DateTime.ParseExact(H("ORDERDATE") + H("ORDERTIME"), "ddMMyyyyHHmmss", CultureInfo.InvariantCulture);
        var shift = reg.OpenShift;

        string[] offlineNum = null;
        if (offline)
        {
            offlineNum = H("ORDERTAXNUM")?.Split('.');
            if (offlineNum?.Length != 3 || offlineNum[0] != reg.OfflineSessionId.ToString())
                throw new Fault(10, $"Документ {doc.NumLocal} не належить офлайн сесії {reg.OfflineSessionId}");
            if (!reg.OfflineBegun && doc.Type != 102)
                throw new Fault(10, "Першим у пакеті документів офлайн сесії повинен бути документ типу \"Початок офлайн сесії\"");
        }
        // The offline begin document may skip the number of an online document left unanswered.
        if (doc.Type == 102 ? doc.NumLocal < reg.NextLocalNum || doc.NumLocal > reg.NextLocalNum + 1 : doc.NumLocal != reg.NextLocalNum)
            throw new Fault(7, $"Невірний локальний номер {doc.NumLocal}, очікується {reg.NextLocalNum}");
        if ((zrep || doc.Type is 0 or 101) && shift == null)
            throw new Fault(5, "Зміну не відкрито");
        if (doc.Type == 100 && shift != null)
            throw new Fault(4, "Зміну вже відкрито");
        if (zrep && shift.ZRep)
            throw new Fault(8, "Z-звіт зміни вже зареєстровано");
        if (doc.Type == 101 && shift.Docs[^1].Class != 1)
            throw new Fault(6, "Останнім документом зміни повинен бути Z-звіт");

        if (doc.Type == 0)
        {
            static decimal D(XElement e) => e == null ? 0 : decimal.Parse(e.Value, CultureInfo.InvariantCulture);
            doc.Sum = D(root.Element("CHECKTOTAL")?.Element("SUM"));
            doc.Pays = root.Elements("CHECKPAY").Elements("ROW")
                .Select(r => ((string)r.Element("PAYFORMCD"), (string)r.Element("PAYFORMNM"), D(r.Element("SUM")))).ToList();
            doc.Taxes = root.Elements("CHECKTAX").Elements("ROW")
                .Select(r => ((int)r.Element("TYPE"), (string)r.Element("NAME"), (string)r.Element("LETTER"), D(r.Element("PRC")),
                    D(r.Element("TURNOVER")), D(r.Element("SOURCESUM")), D(r.Element("SUM")))).ToList();
            if (doc.SubType == 5)
                foreach (var storned in shift.Docs.Where(d => d.NumFiscal == H("ORDERSTORNUM")))
                    storned.Storned = true;
        }

        doc.NumFiscal = offline ? H("ORDERTAXNUM") : (++lastFiscalNum).ToString();
        switch (doc.Type)
        {
            case -1:
                shift.ZRep = true;
                break;
            case 100:
                shift = new Shift
                {
                    Id = ++lastShiftId, OpenFiscalNum = doc.NumFiscal, Opened = date, OpenName = H("CASHIER"), OpenKey = keyId,
                    Testing = H("TESTING") == "true",
                };
                reg.Shifts.Add(shift);
                break;
            case 101:
                shift.Closed = date;
                shift.CloseName = H("CASHIER");
                shift.CloseKey = keyId;
                break;
            case 102:
                reg.OfflineBegun = true;
                if (H("REVOKELASTONLINEDOC") == "true")
                    foreach (var revoked in reg.Docs.Where(d => d.NumLocal == doc.NumLocal - 1))
                        revoked.Revoked = true;
                break;
        }
        shift?.Docs.Add(doc);
        reg.Docs.Add(doc);
        reg.NextLocalNum = doc.NumLocal + 1;
        reg.LastFiscalNum = doc.NumFiscal;
        if (offline)
            reg.OfflineNextLocalNum = long.Parse(offlineNum[1]) + 1;
        if (doc.Type == 103)
            NewOfflineSession(reg);
        return (reg, doc);
    }
}
