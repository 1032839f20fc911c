using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace DraroNor.Server;

/// <summary>
/// Entry point: it can create the config, run as a Windows service, or run as a tray app with a
/// setup wizard.
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var cfg = ServerConfig.Load();

        // --init <port> <password>: create the config with a password and exit.
        int init = Array.IndexOf(args, "--init");
        // Both the port and the password must follow --init, otherwise the flag is ignored and
        // normal startup continues. A port that is not a number makes int.Parse throw.
        if (init >= 0 && args.Length > init + 2)
        {
            cfg.Port = int.Parse(args[init + 1]);
            cfg.SetPassword(args[init + 2]);
            // An existing API key is kept; a new one is made only when none is set.
            if (cfg.ApiKey.Length == 0) cfg.ApiKey = ServerConfig.NewApiKey();
            cfg.Save();
            // The API key is also written to init.txt in the data folder so the caller can read
            // it.
            File.WriteAllText(Path.Combine(ServerConfig.DataDir, "init.txt"), cfg.ApiKey);
            return;
        }

        // Windows service mode: no tray no GUI, run until the Stop signal.
        bool service = args.Contains("--service");
        // --auto: set up without the wizard when not configured yet.
        bool auto = args.Contains("--auto");

        // Separate mutex names let a service and a UI instance run side by side while blocking a
        // second copy of either one.
        using var single = new Mutex(true, service ? "DraroNorServerSvc" : "DraroNorServerUi", out bool first);
        if (!first)
        {
            // Already running: open the dashboard instead.
            if (!service && !auto)
            {
                // A failure to launch the browser is ignored, and the second instance simply
                // exits.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://localhost:{cfg.Port}/admin") { UseShellExecute = true }); } catch { }
            }
            return;
        }

        // AutoSetup runs only with --auto and only while the config is unconfigured, so an
        // existing setup is never overwritten.
        ApplicationConfiguration.Initialize();
        if (!cfg.Configured && auto) cfg.AutoSetup();

        WebApplication? app = null;
        if (!cfg.Configured)
        {
            if (service) return; // A service cannot show a setup window.
            // A cancelled wizard quits before any server starts.
            using var wiz = new Wizard(cfg);
            if (wiz.ShowDialog() != DialogResult.OK) return;
        }

        try
        {
            app = ServerHost.Build(cfg, service);
            app.Start();
        }
        catch (Exception ex)
        {
            // Startup failures, such as a port already in use, are logged to server.log before
            // exiting; the service has no window, so the log is its only trace.
            File.AppendAllText(Path.Combine(ServerConfig.DataDir, "server.log"), $"{DateTime.Now:s} {ex}\n");
            if (!service)
                MessageBox.Show($"Digital Panel Server could not start on port {cfg.Port}.\n\n{ex.Message}", "Digital Panel Server");
            return;
        }

        if (service)
        {
            app.WaitForShutdown(); // The host stops when Windows asks the service to stop.
        }
        else
        {
            // The tray loop blocks until the tray exits, and then the web host gets up to 3
            // seconds to stop.
            Application.Run(new TrayContext(cfg, auto));
            app.StopAsync().Wait(3000);
        }
    }
}
