/*
 * Adds a full list and lookup by code to the generic UKTZED writes.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IUktzedEngine : IGenericEngine<UKTZED>
    {
        List<UKTZED> GetAllRecords();
        UKTZED GetRecordCode(string code);
    }
}
