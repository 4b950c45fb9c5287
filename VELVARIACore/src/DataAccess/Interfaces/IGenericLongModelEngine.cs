/*
 * Declares read access for models keyed by a long ID, returning one record or all of them.
 */
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IGenericLongModelEngine<T>
    {
        T GetRecord(long id);
        List<T> GetAllRecords();
    }
}
