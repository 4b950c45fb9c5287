/*
 * Initialises the application off the UI thread: Run reads the data path on the calling thread,
 * then runs DoStartup through Task.Run. DoStartup returns at once when DBConvert.IsInited is
 * already set. Otherwise it runs the config check, DI container setup, crypto setup and database
 * setup in that order, stopping at the first step that returns false. Each step shows its own
 * error box and reports failure through its bool result.
 */
using Ninject;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Setup;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Utils;
using VELVARIA.Crypt;
using VELVARIA;
using VELVARIA.Core;


namespace VELVARIA
{
    public class Startup
    {
        public async Task<bool> Run()
        {          
            //генерим уключение в случае пустого конфига
            var appConfig = Core.Utils.Cfg.App.DataPath;
            
            // An exception thrown in a step outside that step's own catch faults the task and is
            // rethrown to whoever awaits Run.
            return await Task.Run(() =>
            {
                return DoStartup();
            });
        }

        private bool DoStartup()
        {
            if (VELVARIA.Core.DataAccess.Convert.DBConvert.IsInited)
                return true;

            // CheckConfig has to stay first because it starts the logger that the crypto and
            // database steps write to with LogInfo.
            StartupProcDelegate[] procs = new StartupProcDelegate[] {
                    CheckConfig,
                    InitDIContainer,
                    InitUniCrypt,
                    CheckDB
                };
            foreach(StartupProcDelegate proc in procs) {
                if (!proc())
                    return false;
            }
            return true;
        }
        
        public void StartLoger() {
            Logger.InitStart(null);
        }

        private bool CheckConfig()
        {
            if (Core.Utils.Cfg.App == null) {
                System.Windows.MessageBox.Show("Налаштування программи пошкоджено!");
                return false;
            }
                
            StartLoger();
            STAWorkerThread.InitStart();
            return true;
        }

        private bool CheckDB()
        {
            Logger.LogInfo("Початок ініціалізації бази даних та перевірки структури таблиць: " + System.DateTime.Now.ToString());
            try
            {
                // A BaseMessageException shows only its message, while any other exception also
                // shows its stack trace; both fail the step.
                DBSetup.Setup();
            }
            catch (VELVARIA.Core.Utils.BaseMessageException e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
            catch (Exception e)
            {
                MessageBox.Show("Помилка перевірки БД: " + e.Message + "\n"+e.StackTrace.ToString());
                return false;
            }
            finally
            {
                // Runs on success and on failure, so the end time is logged whichever way setup
                // ends.
                Logger.LogInfo("Закінчення ініціалізації бази даних та перевірки структури таблиць: " + System.DateTime.Now.ToString());
            }
            return true;
        }

        private bool InitUniCrypt()
        {
            Logger.LogInfo("Початок ініціалізації криптобібліотек: " + System.DateTime.Now.ToString());
            try
            {
                UniCryptWrapper.Init();
                UniCryptWrapper.Crypt_ThrdInit();
                // Registers the crypto library's Terminate call as VELVARIALogger's terminate
                // action.
                VELVARIALogger.TerminateAppAction = () =>
                {
                    UniCryptWrapper.Terminate();
                };
                
                // Hands the LANLAREL API its signing, offline timer, prompt and wait-box callbacks;
                // must follow crypto init because signing depends on it.
                LANLAREL.LANLARELApi.Init(
                    MainData.SignFunc,
                    MainData.UnSignFunc,
                    MainData.RunOfflineTimer,
                    MainData.UserQueryBoxCallback,
                    MainData.UserMessageBoxCallback,
                    MainData.RunActionWithWaitBox
                );
            }
            catch (Exception e)
            {
                MessageBox.Show("Помилка налаштування криптографічних бібліотек: " + e.Message);
                return false;
            }
            finally
            {
                Logger.LogInfo("Закінчення ініціалізації криптобібліотек: " + System.DateTime.Now.ToString());
            }
            return true;           
        }

        private delegate void ShowProgressDelegate();
        private delegate void ShowCriticalDelegate();

        private delegate bool StartupProcDelegate();

        private bool InitDIContainer()
        {
            // Always returns true, so a failure here can only surface as an exception.
            ServiceLocator.Initialize(new Helpers.UIModule());
            return true;
        }
    }
}
