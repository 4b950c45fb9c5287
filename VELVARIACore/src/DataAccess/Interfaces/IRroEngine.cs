/*
 * Declares storage of cash registers and their links to users. Registers are listed globally, per
 * business or per firm, written singly, in bulk or by upsert, and have their state updated. User
 * links are read per register or per user, created on demand by InsertOrGetRroUserLink, and
 * removed for a user.
 */
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IRroEngine
    {
        //всі юзери
        List<RroUser> GetAllRROUsers();
        List<Rro> GetAllRecords();
        List<Rro> GetRroByBusinessID(long ID);

        List<Rro> GetRroByFirm(IEnumerable<long> firmIDs, string UserID, bool withUsers, bool withState);
        List<Rro> GetRroByFirm(long firmID);
        void InsertRecord(Rro record);
        void InsertAllRecords(List<Rro> records);

        RroUser GetRroUserLink(long rroId, string userID);
        RroUser InsertOrGetRroUserLink(long rroId, string userID);
        List<RroUser> GetAllRroUserLinks(string userID);
        List<RroUser> GetAllRroUserByRroId(long rroId);
        void DeleteRroUserLink(string userID);
        Rro GetRecord(long RROId);
        void UpdateRecord(Rro record);
        void UpsertRecord(Rro record);
        void UpdateState(Rro cashRegister);
    }
}
