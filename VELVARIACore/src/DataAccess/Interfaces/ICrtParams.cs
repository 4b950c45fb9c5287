/*
 * Declares reads and writes of named parameters kept per cash register, keyed by its fiscal
 * number, with each call reporting success through its bool result.
 */
namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface ICrtParams
    {
        bool GetCrtParam(long fiscalNumberRRO, string prmName, out string prmVal);
        bool GetCrtParam(long fiscalNumberRRO, string prmName, out string prmVal, out string prmType);
        bool SetCrtParam(long fiscalNumberRRO, string prmName, string prmVal, string prmType);
        bool SetCrtParam(long fiscalNumberRRO, string prmName, object prmVal);
    }
}
