/*
 * Declares lookup of a single record by its Guid key.
 */
using System;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IGenericLookupWithGuidEngine<T>
    {
        T GetRecord(Guid guid);
    }
}
