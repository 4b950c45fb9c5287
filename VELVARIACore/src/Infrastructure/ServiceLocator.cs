/*
 * Builds one Ninject kernel that maps the core engine, service and storage interfaces to their
 * implementations, and exposes it through a static locator. CoreModule registers every binding in
 * singleton scope, and the generic engine interfaces are bound as open generics. Initialize must
 * run before Get. Only the first Initialize call creates the kernel, optionally together with a
 * module supplied by the caller, and later calls are ignored. Get on an uninitialized locator logs
 * an error and returns the type's default instead of throwing.
 */
using VELVARIA.Core.API;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Engines;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;

using Ninject;
using Ninject.Modules;

namespace VELVARIA.Core.Infrastructure
{
    internal class CoreModule : NinjectModule
    {
        public override void Load()
        {
            Bind<ICertificateEngine>().To<CertificateEngine>().InSingletonScope();
            Bind<IUserParamsEngine>().To<UserParamsEngine>().InSingletonScope();
            Bind<ICrtParams>().To<CrtParams>().InSingletonScope();
            Bind<IBusinessUnitEngine>().To<BusinessUnitEngine>().InSingletonScope();
            // Binding the class to itself lets consumers request BusinessUnitEngine directly. In
            // Ninject each singleton binding keeps its own instance, so the interface and the
            // class resolve to separate objects; the same holds for RroEngine, CertificateEngine,
            // UserEngine and KoatuuEngine.
            Bind<BusinessUnitEngine>().To<BusinessUnitEngine>().InSingletonScope();
            Bind<IUserEngine>().To<UserEngine>().InSingletonScope();
            Bind<IRroEngine>().To<RroEngine>().InSingletonScope();
            Bind<RroEngine>().To<RroEngine>().InSingletonScope();
            Bind<ITableMarksEngine>().To<TableMarksEngine>().InSingletonScope();
            Bind<CertificateEngine>().To<CertificateEngine>().InSingletonScope();
            Bind<UserEngine>().To<UserEngine>().InSingletonScope();

            // Open generic binding: a request for IGenericEngine<X> resolves to GenericEngine<X>
            // for any X.
            Bind(typeof(IGenericEngine<>)).To(typeof(GenericEngine<>)).InSingletonScope();
            Bind(typeof(IGenericLongModelEngine<>)).To(typeof(GenericLongModelEngine<>)).InSingletonScope();
            Bind(typeof(IGenericLookupWithGuidEngine<>)).To(typeof(GenericGuidModelEngine<>)).InSingletonScope();

            Bind<IPriceEngine>().To<PriceEngine>().InSingletonScope();
            Bind<IDKPPTypeEngine>().To<DKPPTypeEngine>().InSingletonScope();
            Bind<IUktzedEngine>().To<UktzedEngine>().InSingletonScope();
            Bind<IRateEngine>().To<RateEngine>().InSingletonScope();
            Bind<IUnitTypeEngine>().To<UnitTypeEngine>().InSingletonScope();
            Bind<IGoodsEngine>().To<GoodsEngine>().InSingletonScope();
            Bind<IGoodsGroupEngine>().To<GoodsGroupEngine>().InSingletonScope();
            Bind<IReceiptXMLGenerator>().To<ReceiptXMLGenerator>().InSingletonScope();
            Bind<IKoatuuEngine>().To<KoatuuEngine>().InSingletonScope();
            Bind<KoatuuEngine>().To<KoatuuEngine>().InSingletonScope();
            Bind<IReceiptEngine>().To<ReceiptEngine>().InSingletonScope();
            Bind<IShiftEngine>().To<ShiftEngine>().InSingletonScope();
            Bind<IOperationEngine>().To<OperationEngine>().InSingletonScope();
            Bind<IFirmEngine>().To<FirmEngine>().InSingletonScope();
            Bind<IBusinessUnitUserEngine>().To<BusinessUnitUserEngine>().InSingletonScope();
            Bind<IReportEngine>().To<ReportEngine>().InSingletonScope();
            Bind<ICustomerEngine>().To<CustomerEngine>().InSingletonScope();

            Bind<IReceiptService>().To<ReceiptService>().InSingletonScope();
            Bind<ICashRegisterService>().To<CashRegisterService>().InSingletonScope();

            Bind<ILocalStorageFactory>().To<LocalStorageFactory>().InSingletonScope();
        }
    }

    public static class ServiceLocator
    {
        private static IKernel kernel;

        /// <summary>
        /// The caller's module is loaded alongside CoreModule in one kernel; if a kernel already
        /// exists the module is ignored.
        /// </summary>
        public static void Initialize(INinjectModule uiModule)
        {
            if (!IsInited())
            {
                kernel = new StandardKernel(uiModule, new CoreModule());
            }
        }

        public static bool IsInited()
        {
            return kernel != null;
        }

        /// <summary>
        /// Same as the overload above, but only core bindings are loaded.
        /// </summary>
        public static void Initialize()
        {
            if (!IsInited())
            {
                kernel = new StandardKernel(new CoreModule());
            }
        }

        public static T Get<T>()
        {
            if (IsInited())
            {
                return kernel.Get<T>();
            }
            // Callers get null (or the type default) here and must handle it.
            Logger.LogError("Не ініціалізовано ServiceLocator");

            return default(T);
        }
    }
}
