/*
 * Wraps a user certificate as a searchable list entry. It copies name, contact details, tax number
 * and a role label derived from the chief-cashier flag. The entry is marked current and active
 * when its user ID matches the signed-in user. A parameterless constructor fills placeholder
 * values, and SearchableUserCollection is a named list type of these entries.
 */
using VELVARIA.Core.Models;
using VELVARIA.MainHelpers;
using System;
using System.Collections.Generic;

namespace VELVARIA.ViewModels.Settings
{
    public class SearchableUserViewModel : ViewModelBase
    {
        public CertificateEx UserProfile { get; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public string Position { get; set; }
        public string Email { get; set; }
        public string Login { get; set; }
        public string Passport { get; set; }
        public string Telephone { get; set; }
        public string IPN { get; set; }

        private DateTime onWorkDate;
        /// <summary>
        /// Plain property without change notification; the certificate constructor sets it to the
        /// construction time, otherwise it stays at default(DateTime).
        /// </summary>
        public DateTime OnWorkDate
        {
            get => onWorkDate;
            set => onWorkDate = value;
        }

        private bool isCurrentUser;

		public bool IsCurrentUser
		{
			get { return isCurrentUser; }
			set { SetField(ref isCurrentUser, value, nameof(IsCurrentUser)); }
		}

		private bool isUserOnline;
        public bool IsUserOnline
        {
            get { return isUserOnline; }
            set { SetField(ref isUserOnline, value, nameof(IsUserOnline)); }
        }

        private bool isUserActive;
        public bool IsUserActive
        {
            get { return isUserActive; }
            set { SetField(ref isUserActive, value, nameof(IsUserActive)); }
        }

        /// <summary>
        /// Placeholder instance with no certificate data beyond fixed comment and email strings.
        /// </summary>
        public SearchableUserViewModel()
        {
            UserProfile = new CertificateEx() { Comment = "Comment", Email = "Email" };
            Name = "Прізвище І.П.";
            IsCurrentUser = false;
            IsUserActive = false;
        }

        public SearchableUserViewModel(CertificateEx user)
        {
            this.onWorkDate = DateTime.Now;
            UserProfile = user;
            Name = user.Name;
            Comment = user.Comment;
            Telephone = user.PhoneNumber;
            // Only an explicit true yields the senior-cashier label; these labels must equal the
            // filter names in UsersViewModel for role filtering to match them.
            Position = user.ChiefCashier == true ? "Старший касир" : "Касир";
            Passport = string.Empty;
            IPN = user.DRFO;
            Email = user.Email;
            Login = string.Empty;
            IsCurrentUser = false;
            IsUserActive = false;
            // A match with the signed-in user held by MainHelper marks the entry as both current
            // and active.
            if (MainHelper.Instance.UserID == user.UserID)
            {
                IsCurrentUser = true;
                IsUserActive = true;
            }
        }

        public override string ToString()
        {
            // Returns null when no profile is set.
            return UserProfile?.FIO;
        }
    }

    public class SearchableUserCollection : List<SearchableUserViewModel>
    {
        public SearchableUserCollection()
        {
        }
    }
}
