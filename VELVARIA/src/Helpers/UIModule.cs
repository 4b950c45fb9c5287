using System.Windows;
using Ninject.Modules;
using VELVARIA.Crypt;
using VELVARIA.Facades;
using VELVARIA.ViewModels;

namespace VELVARIA.Helpers
{
    /// <summary>
    /// The program's part of the service locator, loaded by Startup.InitDIContainer together with
    /// the core's CoreModule: the program's own implementations of what it resolves by interface.
    /// Views and view models asked for by class resolve as they are (a new one each time), except
    /// the main window, its view model and the register list, of which there is one.
    /// </summary>
    public class UIModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IWindowDialogService>().To<WindowDialogService>().InSingletonScope();
            Bind<IWaitWindowFactory>().To<WaitWindowFactory>().InSingletonScope();
            Bind<IPaymentFacade>().To<LANLARELPaymentFacade>().InSingletonScope();
            Bind<IReceiptFacade>().To<LANLARELReceiptFacade>().InSingletonScope();
            Bind<IUniCryptSrvReq>().To<UniCryptSrvReqMgr>().InSingletonScope();
            Bind<IUniCryptSrvTokens>().To<UniCryptSrvTokensMgr>().InSingletonScope();

            // MainWindow takes its DataContext from here and MainHelper changes it through here.
            Bind<MainWindowViewModel>().ToSelf().InSingletonScope();
            // The register list shown on the main window is the one the shift code refreshes
            // (UpdateRroShiftStatus, IsNeedUpdate) through the service locator.
            Bind<UC.UCListOfShops>().ToSelf().InSingletonScope();
            // App.Application_Startup creates the main window; this hands out that window.
            Bind<MainWindow>().ToMethod(context => (MainWindow)Application.Current.MainWindow);
        }
    }
}
