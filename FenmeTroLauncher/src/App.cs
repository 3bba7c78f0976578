/*
 * Turns any exception left unhandled on the UI dispatcher into a logged, orderly exit: it appends
 * a timestamped entry with the assembly version to a file under local app data, tells the user
 * where it is, and exits with code 1.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace FenmeTro.Launcher;

public partial class App : Application
{
    public App() => DispatcherUnhandledException += OnUnhandledException;

    private static string ErrorLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenmeTroLauncher", "launcher-error.log");

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            // AppendAllText needs the folder to exist; I/O or access failures while logging are
            // swallowed so the message box and shutdown still happen.
            Directory.CreateDirectory(Path.GetDirectoryName(ErrorLogPath)!);
            File.AppendAllText(ErrorLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{typeof(App).Assembly.GetName().Version}{Environment.NewLine}{e.Exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        MessageBox.Show($"El launcher tuvo un error y se va a cerrar.\nDetalle guardado en:\n{ErrorLogPath}",
            "MU RALLEVAN", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
        Current.Shutdown(1);
    }
}
