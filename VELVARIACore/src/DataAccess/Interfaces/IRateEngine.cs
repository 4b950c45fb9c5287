/*
 * Declares tax rate storage: filling a rate's ID within a firm, and listing rates by type, by firm
 * with optional archived rates, or across all firms.
 */
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IRateEngine : IGenericEngine<Rate>
    {
        Rate FillRateID(Rate rate, long firmID);
        List<Rate> GetRateByType(RateType rateType, long firmID);
        List<Rate> GetAllRates(long FirmId = 0, bool witharchive = false);
        List<Rate> GetAllExcistedRates();
        List<Rate> GetAllExcistedRateBytType(RateType type);
    }
}
