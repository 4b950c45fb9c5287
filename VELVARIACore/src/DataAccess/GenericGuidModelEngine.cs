/*
 * Looks up one row of any table whose model has a Guid ID, returning null when no row matches and
 * wrapping database errors in SQLiteMessageException.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    class GenericGuidModelEngine<T> : IGenericLookupWithGuidEngine<T> where T : ModelWithGUID, new()
    {
        public T GetRecord(Guid guid)
        {
            T record;
            try
            {
                using (var con = DBConnect.GetConnection())
                {
                    // The new() constraint on T is what lets con.Table<T>() build rows of T.
                    record = con.Table<T>()
                              .Where(r => r.ID == guid)
                              .FirstOrDefault();

                }
                return record;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }

        }
    }
}
