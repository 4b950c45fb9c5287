/*
 * Creates LocalStorage instances keyed by location alone, by name and firm, or by location, user
 * and firm.
 */
namespace VELVARIA.Core.Infrastructure.LocalStorage
{
    public interface ILocalStorageFactory
    {
        LocalStorage CreateStorage(string location, string userID, long firmID);
        LocalStorage CreateStorage(string name, long firmID);
        LocalStorage CreateStorage(string location);
    }
}
