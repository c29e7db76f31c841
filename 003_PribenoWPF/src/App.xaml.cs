/*
 * Sets up the WPF application at startup. It first installs three global exception handlers that
 * write crash logs, then loads settings and applies them to services, culture and theme, and
 * finally initializes licensing and runs a version check that can end the app. LogCrash writes one
 * UTF-8 text file per crash under the user's application data and returns its path, which
 * ShowCrashDialog shows for UI-thread exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Pribeno.Core.Licensing;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using QuestPDF.Infrastructure;

namespace Pribeno.WPF
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Starts as a default instance so it is never null, and is replaced by the loaded settings
        /// during OnStartup.
        /// </summary>
        public static AppSettings Settings { get; private set; } = new();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // QuestPDF: Community-Lizenz
            QuestPDF.Settings.License = LicenseType.Community;

            // Globaler Dispatcher-Exception-Handler für unbehandelte Ausnahmen in der WPF-Oberfläche
            DispatcherUnhandledException += (_, ex) =>
            {
                var log = LogCrash(ex.Exception);
                ShowCrashDialog(ex.Exception, log);
                // Marking the exception handled keeps the application running after the dialog
                // instead of letting it terminate.
                ex.Handled = true;
            };

            // Globaler Handler für Exceptions im Nicht-UI-Thread
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // ExceptionObject is typed as object, so values that are not an Exception are
                // ignored; this handler only logs and shows no dialog.
                if (args.ExceptionObject is Exception ex)
                    LogCrash(ex);
            };

            // Unobserved Tasks (fire-and-forget Exceptions)
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                LogCrash(args.Exception);
                // Marks the task exception as observed once it has been logged, so it is treated
                // as handled.
                args.SetObserved();
            };

            // Datenverzeichnis sicherstellen
            Directory.CreateDirectory(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pribeno"));

            // Einstellungen laden
            Settings = AppSettings.Load();
            // An empty string means no override, and the service keeps whatever URL it already
            // holds; the same rule applies to the update URL below.
            if (Settings.DwzListUrl.Length > 0) Pribeno.Core.Services.DwzService.DwzListUrl = Settings.DwzListUrl;
            if (Settings.UpdateInfoUrl.Length > 0) UpdateChecker.UpdateInfoUrl = Settings.UpdateInfoUrl;

            // Sprache setzen
            LocalizationManager.Instance.SetCulture(Settings.Language);

            // Theme setzen
            ThemeService.Apply(Settings.DesignTheme, Settings.ThemeMode);

            // Win11 Fensterrahmen-Aktualisierung registrieren
            Win11WindowChrome.Register();

            // Lizenzsystem initialisieren
            LicenseService.Initialize();

            // Beim Start prüfen, ob diese Version ausgeführt werden darf
            if (!VersionGate.EnsureAllowedToRun())
            {
                // Shutdown ends the application when the version check refuses, and the return
                // leaves OnStartup at once.
                Shutdown();
                return;
            }
        }

        private static void ShowCrashDialog(Exception ex, string? logPath)
        {
            MessageBox.Show(
                string.Format(LocalizationManager.T("Crash_BodyFmt"),
                    ex.Message, ex.GetType().Name, logPath ?? "—"),
                LocalizationManager.T("Crash_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Returns the path of the written log, or null if any step fails; the catch-all keeps a
        /// logging failure from throwing out of the exception handlers that call it.
        /// </summary>
        private static string? LogCrash(Exception ex)
        {
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Pribeno", "CrashLogs");
                Directory.CreateDirectory(logDir);

                // Alte Logs aufräumen (max. 10 behalten)
                foreach (var f in Directory.GetFiles(logDir, "crash_*.log")
                                           .OrderByDescending(f => f)
                                           .Skip(9))
                    File.Delete(f);

                // Names have one-second resolution, so two crashes in the same second write to the
                // same file and the later one replaces it.
                var logFile = Path.Combine(logDir,
                    $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.log");

                var content = new System.Text.StringBuilder();
                content.AppendLine("===  Pribeno Fehlerprotokoll  ===");
                content.AppendLine($"Zeitpunkt  : {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                content.AppendLine("Version    : 1.2.3");
                content.AppendLine($"System     : {Environment.OSVersion}");
                content.AppendLine($".NET       : {Environment.Version}");
                content.AppendLine();
                content.AppendLine($"Fehlertyp  : {ex.GetType().FullName}");
                content.AppendLine($"Meldung    : {ex.Message}");
                content.AppendLine();
                content.AppendLine("Stack Trace:");
                content.AppendLine(ex.StackTrace ?? "(kein Stack Trace verfügbar)");

                // Only one level of inner exception is recorded, and a null inner stack trace
                // yields an empty line.
                if (ex.InnerException != null)
                {
                    content.AppendLine();
                    content.AppendLine("--- Inner Exception ---");
                    content.AppendLine($"Typ        : {ex.InnerException.GetType().FullName}");
                    content.AppendLine($"Meldung    : {ex.InnerException.Message}");
                    content.AppendLine(ex.InnerException.StackTrace);
                }

                File.WriteAllText(logFile, content.ToString(),
                    System.Text.Encoding.UTF8);
                return logFile;
            }
            catch { return null; /* Logging darf nie crashen */ }
        }
    }
}
