/*
 * Starts the desktop application. A launch with the reader flag runs as a short-lived child
 * process and exits with its result code; otherwise a named mutex allows one instance per session.
 * After installing global error logging, it loads settings from a data folder beside the
 * executable and refreshes the license through either the managed activation or the cloud renewal
 * service. If the key then fails validation, it shows the authorization window. The main window
 * opens next, and a 30-second timer repeats the refresh-and-validate cycle, reopening
 * authorization or shutting down when the key stops validating.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using DaltaVo.Services;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;

namespace DaltaVo
{
    public partial class App : Application
    {
        private System.Threading.Mutex? _instanceMutex;
        /// <summary>
        /// True only when this process created the mutex; OnExit releases it only then, since
        /// releasing a mutex the thread does not own throws.
        /// </summary>
        private bool _ownsMutex;
        private CloudLicenseRenewalService? _licenseRenewal;
        private ManagedDesktopLicense? _activation;
        public static bool CloudBridgeEdition => true;

        /// <summary>
        /// Lets other windows ask the managed activation to forget itself; does nothing if
        /// activation was never created.
        /// </summary>
        internal void ForgetDesktopActivation() => _activation?.Forget();
        
        protected override void OnExit(ExitEventArgs e)
        {
            _licenseRenewal?.Dispose();
            _activation?.Dispose();
            if(_ownsMutex){_instanceMutex?.ReleaseMutex();}
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }
        
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Child mode skips the single-instance check and every window; any exception becomes
            // exit code 1.
            if(e.Args.FirstOrDefault()=="--phone-link-reader"){int outcome;try{outcome=PhoneLinkReader.RunChild(e.Args);}catch{outcome=1;}Shutdown(outcome);return;}
            // The Local\ prefix scopes the name to the current logon session, so a second copy in
            // the same session gets _ownsMutex false.
            _instanceMutex=new System.Threading.Mutex(true,@"Local\DaltaVo.Desktop",out _ownsMutex);
            if(!_ownsMutex){MessageBox.Show("DaltaVo уже запущен. Откройте существующее окно.","DaltaVo");Shutdown();return;}
            // Explicit shutdown is needed while the authorization dialog may be the only window;
            // the mode switches to main-window close once the main window exists.
            ShutdownMode=ShutdownMode.OnExplicitShutdown;
            AppDomain.CurrentDomain.UnhandledException+=(_,args)=>{if(args.ExceptionObject is Exception error)AppLog.Error("background-fatal",new Exception(error.GetType().FullName+"\n"+error.StackTrace));};
            TaskScheduler.UnobservedTaskException+=(_,args)=>{AppLog.Error("background-task",new Exception(string.Join("\n",args.Exception.Flatten().InnerExceptions.Select(error=>error.GetType().FullName+"\n"+error.StackTrace))));args.SetObserved();};
            // UI-thread exceptions are logged, reported, marked handled, and then end the process
            // with exit code 1.
            DispatcherUnhandledException+=(_,args)=>{AppLog.Error("ui-unhandled",args.Exception);MessageBox.Show("Ошибка DaltaVo. Подробности сохранены в kaspi_alerts/logs/daltavo.log. Ожидающие уведомления сохранены в очереди.","DaltaVo");args.Handled=true;Shutdown(1);};
            // With a debugger attached, the process terminates immediately.
            if(System.Diagnostics.Debugger.IsAttached){Environment.FailFast(null);}
            base.OnStartup(e);
            
            string basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kaspi_alerts");
            Directory.CreateDirectory(basePath);
            
            // Lisans Kontrolü
            string hwid = LicenseService.GetHwid();
            var settings = SettingsService.Load(basePath);
            _licenseRenewal=new CloudLicenseRenewalService(basePath,settings,hwid);
            _activation=new ManagedDesktopLicense(basePath,hwid);
            // The refresh runs only when a key was already saved; for a managed activation the
            // refreshed key replaces the stored one.
            if(!string.IsNullOrWhiteSpace(settings.LicenseKey)){if(_activation.Managed){await _activation.RefreshAsync();settings.LicenseKey=_activation.Key;}else{await _licenseRenewal.TryRefreshAsync();}}
            string? validKey = settings.LicenseKey;
            // Only the first tuple item, the validity flag, is used.
            bool licenseValid = LicenseService.CheckLicenseKey(hwid, validKey).Item1;
            
            if (!licenseValid)
            {
                // The second argument tells the dialog whether some key existed before, even
                // though it failed validation.
                AuthWindow authWin = new AuthWindow(hwid, !string.IsNullOrEmpty(validKey), _activation);
                if (authWin.ShowDialog() == true && authWin.ValidatedKey != null)
                {
                    settings.LicenseKey = authWin.ValidatedKey;
                    // Saved only for a validated key; cancelling or closing without a key shuts
                    // the app down.
                    SettingsService.Save(settings, basePath);
                }
                else
                {
                    Shutdown();
                    return;
                }
            }
            
            // Lisans geçerli - Ana pencereyi aç
            var mainWindow = new MainWindow(basePath, hwid, settings);

            // Lisans periyodik kontrolü (her 30 saniyede bir)
            var licenseTimer = new System.Windows.Threading.DispatcherTimer();
            licenseTimer.Interval = TimeSpan.FromSeconds(30);
            // Guards against overlapping ticks: while one tick awaits a refresh or holds the modal
            // dialog open, later ticks return at once.
            bool checkingLicense = false;
            licenseTimer.Tick += async (_, _) =>
            {
                if (checkingLicense) return;
                checkingLicense = true;
                try
                {
                    if(_activation!.Managed){await _activation.RefreshAsync();settings.LicenseKey=_activation.Key;}
                    else{await _licenseRenewal!.TryRefreshAsync();}
                    var currentKey = settings.LicenseKey;
                    if (!LicenseService.CheckLicenseKey(hwid, currentKey).Item1)
                    {
                        // Lisans geçersiz oldu
                        licenseTimer.Stop();
                        // With managed activation no new key is offered; the app closes outright.
                        if(_activation!.Managed){mainWindow.Close();Shutdown();return;}
                        // Hidden rather than closed so the same window and its state can be shown
                        // again if a new key is accepted.
                        mainWindow.Hide();
                        AuthWindow authLicWin = new AuthWindow(hwid, true, _activation);
                        if (authLicWin.ShowDialog() == true && authLicWin.ValidatedKey != null)
                        {
                            // Başka bir key girildi
                            settings.LicenseKey = authLicWin.ValidatedKey;
                            SettingsService.Save(settings, basePath);
                            mainWindow.Show();
                            // Restarted only after a new key is accepted; it stayed stopped while
                            // the dialog was open.
                            licenseTimer.Start(); // Timer'ı yeniden başlat
                        }
                        else
                        {
                            // Kullanıcı çıkmak istedi
                            Shutdown();
                        }
                    }
                }
                finally{checkingLicense=false;}
            };
            licenseTimer.Start();
            
            MainWindow = mainWindow;
            // From here on, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
    }
}
