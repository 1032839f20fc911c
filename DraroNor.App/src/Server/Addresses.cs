/*
 * Masks a server IP address in the UI until an admin password is entered, then shows it for 15
 * minutes through one shared expiry time. Both the eye button and the password change prompt
 * through a modal dialog and check the input against a salted SHA-256 hash kept in the settings.
 * On success they either move the expiry or store a fresh salt and hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DraroNor.App.Dialogs;
using DraroNor.Core;

namespace DraroNor.App.Server;

  // Server-IP im UI standardmässig verborgen; Freischaltung per Admin-Passwort für 15 Min
public static class Addresses
{
  /// <summary>
  /// Expiry time in UTC. The default of MinValue keeps addresses hidden, and setting it back to
  /// MinValue hides them again at once.
  /// </summary>
  static DateTime _until;
  public static bool Shown => DateTime.UtcNow < _until;

  /// <summary>
  /// An empty address passes through unmasked, so a missing address doesn't look hidden.
  /// </summary>
  public static string Of(string ip) =>
    (ip.Length == 0 || Shown) ? ip : "✱✱✱.✱✱✱.✱✱.✱✱";

  /// <summary>
  /// Salt and password are joined with a separator before hashing, and the hex output matches the
  /// stored AdminHash format.
  /// </summary>
  static string Hash(string pw, string salt) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + pw)));

  public static bool Ok(string pw)
  {
    var s = Svc.Settings;
    // No stored hash means no password was ever set, so only a fixed built-in password is
    // accepted.
    if (s.AdminHash.Length == 0)
      return pw == "admin";
    // Compares the hex strings as bytes in constant time. FixedTimeEquals returns false when the
    // lengths differ.
    return CryptographicOperations.FixedTimeEquals(
      Encoding.ASCII.GetBytes(Hash(pw, s.AdminSalt)), Encoding.ASCII.GetBytes(s.AdminHash));
  }

  public static void Set(string pw)
  {
    var s = Svc.Settings;
    // A new 16-byte random salt is made on every change, so the same password gives a different
    // stored hash each time.
    s.AdminSalt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    s.AdminHash = Hash(pw, s.AdminSalt);
    s.Save();
  }

  // Passwort-Dialog (einheitlich im App-Design)
  public static string? Ask(Window owner, string title)
  {
    var win = Dlg.Make(title, 480, 240, owner);
    // Stays null when the dialog is closed without OK, and callers treat null as cancel.
    string? res = null;
    var pb = new PasswordBox
    {
      Width = 420, MinHeight = 42, FontSize = 18,
      HorizontalAlignment = HorizontalAlignment.Left
    };
    var body = new StackPanel { Margin = new Thickness(26, 6, 26, 20) };
    body.Children.Add(pb);
    var row = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Right,
      Margin = new Thickness(0, 22, 0, 0)
    };
    row.Children.Add(Dlg.Btn(Loc.T("cancel"), () => win.Close(), 110));
    var ok = Dlg.Primary(Loc.T("ok"), () => { res = pb.Password; win.Close(); }, 130);
    ok.IsDefault = true;
    row.Children.Add(ok);
    body.Children.Add(row);
    win.Content = body;
    win.Loaded += (_, _) => pb.Focus();
    win.ShowDialog();
    return res;
  }

  // Auge-Knopf: zeigen/verbergen (Passwort nötig)
  public static Button Eye(Window owner, Action refresh)
  {
    // The label is chosen once from the state when the button is created; the click handler never
    // changes it.
    var b = Dlg.Btn((Shown ? "🙈  " : "👁  ") + Loc.T(Shown ? "hideaddr" : "showaddr"), () => { }, 200);
    b.Click += (_, _) =>
    {
      if (Shown) { _until = DateTime.MinValue; refresh(); return; }
      var pw = Ask(owner, Loc.T("showaddr"));
      if (pw == null) return;
      if (!Ok(pw))
      {
        Dlg.Info(owner, Loc.T("wrongpw"));
        return;
      }
      // Each unlock restarts the window at 15 minutes from now.
      _until = DateTime.UtcNow.AddMinutes(15);
      refresh();
    };
    return b;
  }

  public static void Change(Window owner)
  {
    var pw = Ask(owner, Loc.T("oldpw"));
    if (pw == null) return;
    if (!Ok(pw))
    {
      Dlg.Info(owner, Loc.T("wrongpw"));
      return;
    }
    var n1 = Ask(owner, Loc.T("newpw"));
    if (n1 == null) return;
    // New passwords need at least four characters, checked before asking for the confirmation.
    if (n1.Length < 4)
    {
      Dlg.Info(owner, Loc.T("pwshort"));
      return;
    }
    var n2 = Ask(owner, Loc.T("newpw2"));
    if (n2 == null) return;
    if (n1 != n2)
    {
      Dlg.Info(owner, Loc.T("pwdiffer"));
      return;
    }
    Set(n1);
    Dlg.Info(owner, Loc.T("pwchanged"));
  }
}
