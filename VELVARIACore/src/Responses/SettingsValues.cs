/*
 * Settings payload that Parse deserializes from JSON with Json.NET default settings. Payment mode
 * and its order list start as empty instances, while the nomenclature flags stay null unless the
 * JSON supplies them.
 */
using Newtonsoft.Json;
using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.Core.Responses
{
    public class SettingsValues
    {
        public PaymentMode PaymentMode { get; set; } = new PaymentMode();

        public NomeclatureRroSettings NomeclatureRroSettings { get; set; }

        public static SettingsValues Parse(string settings) => Newtonsoft.Json.JsonConvert.DeserializeObject<SettingsValues>(settings);
    }

    public class PaymentMode
    {   
        public CashRegisterModeType? ModeType { get; set; }
        public List<PaymentOrder> PaymentOrder { get; set; } = new List<PaymentOrder>();
    }

    public class NomeclatureRroSettings
    {
        public bool PriceCanModify { get; set; }
        public bool ReturnCanModify { get; set; }
    }
}
