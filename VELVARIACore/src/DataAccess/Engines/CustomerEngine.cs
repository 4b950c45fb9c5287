/*
 * Stores Customer rows. Writes go through the injected generic engine after the country code is
 * normalised, while email lookups query DBConnect's async connection directly.
 * InsertCustomerWithEmailAsync pairs an email check with InsertRecord, and GetCustomerByEmailAsync
 * never returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Engines
{
    public class CustomerEngine : ICustomerEngine
    {
        private IGenericEngine<Customer> genericEngine;

        public CustomerEngine(IGenericEngine<Customer> genericEngine)
        {
            this.genericEngine = genericEngine;
        }

        public void InsertRecord(Customer customer)
        {
            // Always replaces any ID already set, so each insert gets a fresh key.
            customer.ID = Guid.NewGuid();
            PrepareCustomerToDatabase(customer);
            genericEngine.InsertRecord(customer);
        }

        public void UpdateRecord(Customer customer)
        {
            PrepareCustomerToDatabase(customer);
            genericEngine.UpdateRecord(customer);
        }

        private void PrepareCustomerToDatabase(Customer customer)
        {
            // перегон номера в TTS-формат - без плюса
            var phone = customer.CountryCode;
            if (!String.IsNullOrEmpty(phone))
            {
                var phoneArray = phone.ToCharArray();

                // Only one leading plus is removed: "+380" becomes "380", and codes without a plus
                // stay as they are.
                if (phone[0] == '+')
                {
                    phone = String.Join("", phoneArray.Skip(1));
                    customer.CountryCode = phone;
                }
            }

        }

        public async Task InsertCustomerWithEmailAsync(Customer customer)
        {
            // The check covers all firms, so an email already used by any customer blocks the
            // insert without an error or a result telling the caller.
            var duplicateCustomer = await DBConnect.GetConnectionAsync().Table<Customer>().Where(c => c.Email == customer.Email).FirstOrDefaultAsync();
            if (duplicateCustomer == null)
            {
                InsertRecord(customer);
            }
        }

        public async Task<List<Customer>> GetEmailsAsync(string searchValue)
        {
            // Substring match on email, capped at five rows, with no ordering applied.
            return await DBConnect.GetConnectionAsync().Table<Customer>().Where(c => c.Email.Contains(searchValue)).Take(5).ToListAsync();
        }

        public async Task<Customer> GetCustomerByEmailAsync(string email, long firmID)
        {
            var customer = await DBConnect.GetConnectionAsync().Table<Customer>().Where(c => c.FirmID == firmID && c.Email == email).FirstOrDefaultAsync();
            if (customer == null)
            {
                // A blank Customer stands in for no match, so callers test its fields rather than
                // testing for null.
                customer = new Customer();
            }

            return customer;
        }
    }
}
