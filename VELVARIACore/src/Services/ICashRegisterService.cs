/*
 * Recalculates a cash register for a shift and lists the register identifiers available to a user.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.Services
{
    public interface ICashRegisterService
    {
        void ReCalcCashRegister(Rro rro, Guid ShiftID);

        IEnumerable<string> GetRROByUser(string userID);
    }
}
