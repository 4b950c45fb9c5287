/*
 * Collects the fields of a new business unit in a dialog, then validates them and stores a
 * BusinessUnit together with a link to the current user. The OK command runs Ok_Click. Ok_Click
 * stops with a message if the name or address is blank. It then makes sure a placeholder Koatuu
 * record exists before inserting the unit and its user link. If any step throws, the error is
 * shown and the dialog stays open. The telephone and email commands only show an informational
 * message.
 */
namespace VELVARIA.ViewModels.GOandRRO
{
    using VELVARIA.Core.DataAccess.Engines;
    using VELVARIA.Core.Infrastructure;
    using VELVARIA.Core.Models;
    using VELVARIA.Helpers;
    using VELVARIA.Helpers.Commands;
    using VELVARIA.LANLAREL;
    using VELVARIA.MainHelpers;
    using System;
    using System.Security.AccessControl;
    using System.Windows;
    using System.Windows.Input;

    public class InformationGOViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Each command is built the first time its property is read. The can-execute predicate of
        /// each one returns true, so its buttons stay enabled.
        /// </summary>
        private readonly Lazy<RelayCommand> okCommand;
        private readonly Lazy<RelayCommand> telephoneCommand;
        private readonly Lazy<RelayCommand> emailCommand;

        public string TypeGO { get; set; }

        public string NameGO { get; set; }

        public string Code { get; set; }

        public string AdressGO { get; set; }

        public string Telephone { get; set; }

        public string Email { get; set; }

        public ICommand OkCommand
        {
            get
            {
                return okCommand.Value;
            }
        }

        public ICommand TelephoneCommand
        {
            get
            {
                return telephoneCommand.Value;
            }
        }

        public ICommand EmailCommand
        {
            get
            {
                return emailCommand.Value;
            }
        }

        public BusinessUnit Unit { get; private set; }

        public InformationGOViewModel()
        {
            // Every text field starts non-null, so the BusinessUnit built in Ok_Click gets empty
            // strings rather than null for any field the user leaves untouched.
            TypeGO  =  "Магазин";
            NameGO = "";
            Code = "";
            AdressGO = "";
            Telephone = "";
            Email = "";

            okCommand = new Lazy<RelayCommand>(() =>
            {
                return new RelayCommand(p => true,
                p =>
                {
                    Ok_Click();
                });
            });

            telephoneCommand = new Lazy<RelayCommand>(() =>
            {
                return new RelayCommand(p => true,
                p =>
                {
                    Telephone_Click();
                });

            });

            emailCommand = new Lazy<RelayCommand>(() =>
            {
                return new RelayCommand(p => true,
                p =>
                {
                    Email_Click();
                });

            });
        }
        public void Ok_Click()
        {
            // Validation stops at the first blank field. A name made only of spaces fails here
            // before the address is checked, and Unit is left unchanged.
            if (string.IsNullOrWhiteSpace(NameGO))
            {
                LANLARELMessageBox.Show("Назва закладу не може бути порожня.", "Зауваження", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(AdressGO))
            {
                LANLARELMessageBox.Show("Адреса закладу не може бути порожня.", "Зауваження", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The ID is the current local time packed by DateTime.ToBinary into a 64-bit value of
            // ticks and kind. FirmID comes from the current register. Code, phone and email are
            // copied without checks and may be empty.
            Unit = new BusinessUnit()
            {
                ID = DateTime.Now.ToBinary(),
                Name = NameGO,
                Code = Code,
                Address = AdressGO,
                PhoneNumber = Telephone,
                Email = Email,
                FirmID = LANLARELApi.CurrentRegister.FirmId,
                TypeID = 1
            };

            try
            {
                KoatuuEngine koatuuEngine = ServiceLocator.Get<KoatuuEngine>();    // завантажує одно запис-заглушка з Id= Guid.Empty

                var bunitEngine = ServiceLocator.Get<Core.DataAccess.BusinessUnitEngine>();

                // The lookup and the insert when missing both happen before the unit insert, so
                // the record exists by the time the unit is stored. On later runs the lookup finds
                // it and nothing extra is inserted.
                var koatuu = koatuuEngine.GetRecord(Guid.Empty);
                if (koatuu == null)
                {
                    koatuu = new Koatuu()
                    {
                        ID = Guid.Empty,
                        Name = "Відсутнє"
                    };

                    koatuuEngine.InsertRecord(koatuu);
                }

                bunitEngine.InsertRecord(Unit);
                // The lists of business units show only those linked to the user.
                ServiceLocator.Get<Core.DataAccess.Interfaces.IBusinessUnitUserEngine>().InsertRecord(new BusinessUnitUser { BusinessUnitID = Unit.ID, UserID = MainHelper.Instance.UserID });
            }
            catch (Exception ex)
            {
                // Any failure in the lookups or inserts ends here. The message and stack trace are
                // shown, the dialog is not closed, and Unit keeps the object built above.
                LANLARELMessageBox.ShowOK(ex.Message + "\r\n\r\n" + ex.StackTrace, "Увага SQL помилка", App.OK_MESSAGE, MessageBoxImage.Error);
                return;
            }

            // The dialog closes with a true result only after the inserts succeed.
            InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
        }

        public void Telephone_Click()
        {
            LANLARELMessageBox.ShowOK("Ще в розробці функція телефон Господарської одиниці", "Нова Господарська одиниця");
        }
        public void Email_Click()
        {
            LANLARELMessageBox.ShowOK("Ще в розробці функція Email Господарської одиниці", "Нова Господарська одиниця");
        }
    }
}
