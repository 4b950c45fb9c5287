/*
 * Declares storage for firms and their mail settings. Firms are listed globally or per user, found
 * by firm or cash register ID, and written one at a time. Mail settings are read by firm or by
 * receipt ID and saved as a whole.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IFirmEngine
    {
        List<Firm> GetAllFirms();
        List<Firm> GetFirmListByUserID(string userID);
        Firm GetFirmByRroID(long rroID);

        Firm GetRecord(long firmID);
        void InsertRecord(Firm record);
        void DeleteRecord(Firm record);
        void UpdateRecord(Firm record);

        MailSettings GetMailSettings(long firmId);
        MailSettings GetMailSettingsByReceiptID(Guid receiptID);
        void SaveMailSettings(MailSettings mailSettings);
    }
}
