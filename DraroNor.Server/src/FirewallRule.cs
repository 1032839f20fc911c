using System.Diagnostics;

namespace DraroNor.Server;

/// <summary>Creates the inbound Windows Firewall rule that lets phones reach the server ports (TCP).
/// An existing rule with the same name is replaced. Uses netsh.</summary>
internal static class FirewallRule
{
    public const string RuleName = "DraroNor Server";

    public static bool Exists()
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + RuleName + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(8000);
            // When WaitForExit times out, reading ExitCode throws, and the catch then reports the
            // rule as absent.
            return p.ExitCode == 0 && output.Contains(RuleName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Adds (or replaces) the rule; shows a UAC prompt. Returns true on success.</summary>
    public static bool Allow(ServerConfig cfg)
    {
        try
        {
            // With TLS on, both ports are opened: Port 5080 and HttpsPort 5443 give "5080,5443".
            string ports = cfg.Tls == "off" ? cfg.Port.ToString() : cfg.Port + "," + cfg.HttpsPort;
            // Deleting first leaves a single rule; '&' runs the add even when there was no rule to
            // delete.
            string cmd = "/c netsh advfirewall firewall delete rule name=\"" + RuleName + "\" >nul 2>&1 & "
                       + "netsh advfirewall firewall add rule name=\"" + RuleName + "\" dir=in action=allow "
                       + "protocol=TCP localport=" + ports + " profile=private,domain";
            // runas needs the shell, so output cannot be redirected; success is confirmed through
            // Exists instead.
            var psi = new ProcessStartInfo("cmd.exe", cmd) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            p!.WaitForExit(30000);
            return p.ExitCode == 0 && Exists();
        }
        catch
        {
            return false;  // UAC declined or netsh blocked
        }
    }
}
