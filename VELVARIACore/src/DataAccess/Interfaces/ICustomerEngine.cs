/*
 * Declares customer storage: an async search over e-mail entries by a search string, an async
 * insert, an async lookup by e-mail within one firm, and synchronous insert and update.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface ICustomerEngine
    {
        Task<List<Customer>> GetEmailsAsync(string searchValue);
        Task InsertCustomerWithEmailAsync(Customer customer);
        Task<Customer> GetCustomerByEmailAsync(string email, long firmID);
        void InsertRecord(Customer customer);
        void UpdateRecord(Customer customer);
    }
}
