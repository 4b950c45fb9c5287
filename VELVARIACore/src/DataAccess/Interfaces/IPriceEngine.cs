/*
 * Adds to the generic price writes and Guid lookup a per-goods price list, deletion of a good's
 * prices returning a count, and archiving by date.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IPriceEngine : IGenericEngine<Price>, IGenericLookupWithGuidEngine<Price>
    {
        /// <summary>
        /// noHist is true unless the caller passes false.
        /// </summary>
        List<Price> GetPriceByGoods(Guid goodID, string userID, bool noHist = true);

        int DeletePriceByGoods(Guid goodID);
        void SendToArchive(Guid goodsID, DateTime archiveDate);
    }
}
