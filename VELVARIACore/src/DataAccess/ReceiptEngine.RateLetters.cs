/*
 * Returns each distinct rate type, letter and amount used by one shift's fiscalised or canceled
 * receipts, and rethrows any failure as SQLiteMessageException.
 */
using System;
using System.Collections.Generic;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;

namespace VELVARIA.Core.DataAccess
{
    internal partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        public List<RateLT> GetReceiptsRateLettersListByShift(Guid shiftID)
        {
            try
            {
                List<RateLT> items;
                using (var dbConnection = DBConnect.GetConnection())
                {
                    var sqlCommand = new SQLiteCommand(dbConnection);
                    // Status codes are formatted into the SQL as the enum's integer values, while
                    // the shift is bound as a parameter; group by merges a rate used on many
                    // receipts into one row.
                    sqlCommand.CommandText = String.Format(@"select rt.TypeID, rt.Letter, rt.Amount from RECEIPTRATE rr 
                            inner join receipt rc on (rr.ReceiptID = rc.id)
                            inner join rate rt on rr.RateID  = rt.id
                            where rc.status in ( {0} , {1})  
                            AND rc.ShiftID = @ShiftID
                            group by rt.TypeID, rt.Letter, rt.Amount ",
                            (int)DocumentStatus.Fiscalised, (int)DocumentStatus.Canceled);
                    sqlCommand.SetParamValue("ShiftID", shiftID);
                    // The list is filled before the using block disposes the connection.
                    items = sqlCommand.ExecuteQuery<RateLT>();
                }
                return items;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
    }
}
