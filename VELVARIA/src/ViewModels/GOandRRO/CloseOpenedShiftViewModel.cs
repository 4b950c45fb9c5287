/*
 * Dialog model for a shift that is still open, with two ways out. The OK path runs through the
 * base class's okAction and sets IsZzvitNeeded. The extra command sets ExitWithoutZZvit and closes
 * the dialog itself with a true result. Each path sets a different public flag.
 */
using System;
using System.Windows.Input;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;

namespace VELVARIA.ViewModels.GOandRRO
{
    public class CloseOpenedShiftViewModel : DialogViewModelBase
    {
        public bool IsZzvitNeeded = false;            //Нужно пробить zZvit  = true    или нет  = false

        public bool ExitWithoutZZvit = false;

        public ICommand ExitNoZvitCommand { get { return exitNoZvitCommand.Value; } }

        private readonly Lazy<RelayCommand> exitNoZvitCommand;

        public CloseOpenedShiftViewModel()
        {
            okAction = new Func<bool>(Exit_and_Zvit_Click);
            // The command can always execute. It is built on first access to ExitNoZvitCommand.
            exitNoZvitCommand = new Lazy<RelayCommand>(() => new RelayCommand(p => true, p => ExitNoZvit_Click()));
        }

        //Кнопка вийти і зробити Z-Звіт 
        private bool Exit_and_Zvit_Click()
        {
            IsZzvitNeeded = true;
            return true;
        }

        //Кнопка вийти без Z-Звіту 
        private void ExitNoZvit_Click()
        {
            ExitWithoutZZvit = true;
            InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
        }
    }
}
