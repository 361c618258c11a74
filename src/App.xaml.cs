/*
 * Gates startup on a license: a stored license is checked with the server, and a missing or
 * revoked one opens the activation dialog, whose cancellation ends the app. Only then are update
 * checks started and the main window shown, sharing the same license service.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using AutoUpdaterDotNET;

namespace Solnevex;

public partial class App : Application
{
    private readonly LicenseService _licenseService = new();

    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        // Without this, closing the activation dialog, then the only window, would end the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Check for existing license
        if (_licenseService.LoadLicense())
        {
            var (valid, revoked) = await _licenseService.ValidateAsync();
            if (revoked && !ShowLicenseWindow())
            {
                Shutdown();
                return;
            }
            // valid == true: license OK
            // valid == false, revoked == false: offline grace period, proceed
        }
        else
        {
            // No license found — show activation window
            if (!ShowLicenseWindow())
            {
                Shutdown();
                return;
            }
        }

        // AutoUpdater.NET checks update.xml for new versions
        AutoUpdater.AppTitle = "Solnevex";
        AutoUpdater.RunUpdateAsAdmin = true;
        AutoUpdater.Start("https://updates.example/update.xml");

        var mainWindow = new MainWindow(_licenseService);
        MainWindow = mainWindow;

        // Switched only once the main window exists, so closing it now ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        mainWindow.Show();
    }

    private bool ShowLicenseWindow()
    {
        var licenseWindow = new LicenseWindow(_licenseService);
        return licenseWindow.ShowDialog().GetValueOrDefault() && licenseWindow.IsActivated;
    }
}
