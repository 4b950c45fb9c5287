/*
 * Passes every create, update and delete call of IGenericEngine<T> straight to the engine given to
 * the constructor. A subclass inherits working writes and overrides only the virtual methods whose
 * behaviour it needs to change.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Engines
{
    public abstract class BaseCUDEngine<T> : IGenericEngine<T>
    {
        /// <summary>
        /// Target of all five calls, and never reassigned after construction.
        /// </summary>
        private readonly IGenericEngine<T> genericEngine;

        protected BaseCUDEngine(IGenericEngine<T> genericEngine)
        {
            this.genericEngine = genericEngine;
        }

        public virtual void DeleteRecord(T record)
        {
            genericEngine.DeleteRecord(record);
        }

        public virtual void InsertAllRecords(IEnumerable<T> records)
        {
            genericEngine.InsertAllRecords(records);
        }

        public virtual void InsertRecord(T record)
        {
            genericEngine.InsertRecord(record);
        }

        public virtual void UpdateAll(IEnumerable<T> records)
        {
            genericEngine.UpdateAll(records);
        }

        public virtual void UpdateRecord(T record)
        {
            genericEngine.UpdateRecord(record);
        }
    }
}
