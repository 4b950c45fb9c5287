using System.ComponentModel;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Tax rate kinds, VAT or excise, each with a Ukrainian description.
    /// </summary>
    public enum RateType
    {
        [Description("ПДВ")]
        VAT,
        [Description("Акциз")]
        ExciseTax
    }
}
