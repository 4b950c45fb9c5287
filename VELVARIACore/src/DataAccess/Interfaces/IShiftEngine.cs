using System;
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    /// <summary>
    /// Shifts of cash registers; open shifts can be found by user, register or offline session.
    /// </summary>
    public interface IShiftEngine
    {
        IEnumerable<Shift> GetOpenedShifts();
        Shift GetLastShiftByRRO(long RroID);
        /// <summary>
        /// Получить текущую (т.е. последнюю открытую) смену.
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="subjectKeyID">Параметр позволяет уточнить для какого фискального
        /// кабинета получить открытую смену (если на машине несколько каб)</param>
        Shift GetOpenedShiftByUser(string UserID, string subjectKeyID = null);
        /// <summary>
        /// Narrows the user's open shift to a single register instead of a key ID.
        /// </summary>
        Shift GetOpenedShiftByUserEx(string UserID, long RroID);

        Shift GetOpenedShiftByOfflSID(long offlSID);
        Shift GetOpenedShiftByRRO(long RroID);
        Shift GetShiftByDistinctDate(long RroID, DateTime dtDistinct);
        Shift GetShiftByFiscalNum(long RroID, string fiscalNum);
        /// <summary>
        /// MaxLimit null means no limit on the number of shifts returned.
        /// </summary>
        List<Shift> GetShiftsByRRO(long fiscalNum, int? MaxLimit = null);

        void UpdateShiftFirmAndBusinesUnitsPrm();

        Shift GetRecord(Guid guid);

        void InsertAllRecords(IEnumerable<Shift> records);

        void InsertRecord(Shift record);
        void UpdateRecord(Shift record);
        void DeleteRecord(Shift record);
    }
}
