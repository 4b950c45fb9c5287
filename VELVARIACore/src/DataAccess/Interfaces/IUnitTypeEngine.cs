/*
 * Adds lookups by ID, code, name and number to the generic unit type writes, plus a map from a
 * printed symbol to the unit types it can stand for, where one symbol may map to several.
 */
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IUnitTypeEngine : IGenericEngine<UnitType>
    {
        List<UnitType> GetAllRecords();
        UnitType GetRecord(long ID);
        UnitType GetUnitType(string code);
        List<UnitType> GetUnitTypeByName(string name);
        List<UnitType> GetUnitTypeByNum(string num);
        /// <summary>
        /// Мапинг печатных символов к единицам измерения
        /// </summary>
        /// <returns></returns>
        Dictionary<string, UnitType[]> GetUnitsMap();
    }
}
