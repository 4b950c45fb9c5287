/*
 * Serves Koatuu records by splitting work between two injected engines. Lookups by Guid go to the
 * Guid lookup engine, and every insert, update and delete is passed unchanged to the generic
 * engine.
 */
using System;
using System.Collections.Generic;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Engines
{
    public class KoatuuEngine : IKoatuuEngine
    {
        /// <summary>
        /// Used only by GetRecord, while genericCUD below handles all writes; neither field is
        /// reassigned after the constructor.
        /// </summary>
        private IGenericLookupWithGuidEngine<Koatuu> genericGuidModelEngine;
        private IGenericEngine<Koatuu> genericCUD;

        public KoatuuEngine(IGenericLookupWithGuidEngine<Koatuu> _genericGuidModelEngine, IGenericEngine<Koatuu> _genericCUD)
        {
            this.genericGuidModelEngine = _genericGuidModelEngine;
            this.genericCUD = _genericCUD;
        }

        public Koatuu GetRecord(Guid guid)
        {
            return genericGuidModelEngine.GetRecord(guid);
        }

        public void DeleteRecord(Koatuu record)
        {
            genericCUD.DeleteRecord(record);
        }

        public void InsertAllRecords(IEnumerable<Koatuu> records)
        {
            genericCUD.InsertAllRecords(records);
        }

        public void InsertRecord(Koatuu record)
        {
            genericCUD.InsertRecord(record);
        }

        public void UpdateRecord(Koatuu record)
        {
            genericCUD.UpdateRecord(record);
        }

        public void UpdateAll(IEnumerable<Koatuu> records)
        {
            genericCUD.UpdateAll(records);
        }
    }
}
