/*
 * Declares storage of operation lines tied to a document ID. It reads them by document, inserts
 * them singly or in bulk, and offers async bulk insert and delete over a list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IOperationEngine
    {
        List<Operation> GetRecordsByDocID(Guid DocID);
        void InsertAllRecords(List<Operation> records);
        void InsertRecord(Operation operation);
        Task InsertAllRecordsAsync(List<Operation> records);
        Task DeleteAllRecordsAsync(List<Operation> records);
    }
}
