/*
 * Adds table setup and lookups by ID, name and number to the generic DKPPType writes. TableExists
 * checks the DKPPTYPE table unless another name is given.
 */
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IDKPPTypeEngine:IGenericEngine<DKPPType>
    {
        bool CreatingTable();
        List<DKPPType> GetAllRecords();
        DKPPType GetRecord(long ID);
        List<DKPPType> GetDKPPTypeByName(string name);
        DKPPType GetDKPPTypeByNum(string num);
        DKPPType GetDKPPType(long? dkppTypeID);
        bool TableExists(string name = "DKPPTYPE");
    }
}
