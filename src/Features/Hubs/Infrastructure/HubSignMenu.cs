using System;
using System.Collections.Generic;
using System.IO;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
  /// <summary>A Troll Hub sign's style window: a <see cref="SignMenuView"/> in its own
  /// window, for a loaded sign or for a hub known only by its ZDO. Open returns 1 when
  /// the window opened, else 0.</summary>
  internal sealed class HubSignMenu : ISignMenuHost
  {
    private const string WindowId = "hubsign";

    /// <summary>The input lock held while the window is open.</summary>
    private const string LockName = "HubSignMenu";

    private static HubSignMenu _open;

    private readonly HubSign _sign;
    private readonly ZDO _zdo;
    private SignMenuView _view;
    private KyWindow _window;

    private HubSignMenu(HubSign sign, ZDO zdo)
    {
      _sign = sign;
      _zdo = zdo;
    }

    internal static bool IsOpen { get { return _open != null; } }

    private static string PrefPath { get { return Path.Combine(BepInEx.Paths.ConfigPath, "SteveTheTroll.HubSignStyle.txt"); } }

    public string T(string key, params string[] args) { return Loc.T(key, args); }
    public IList<string> Fonts { get { return SignFonts.All(); } }
    public int MaxLetters { get { return HubSign.MaxName; } }

    public void Preview(string name, SignStyle style)
    {
      if (_sign != null)
        _sign.Preview(name, style);
    }

    public void Save(string name, SignStyle style)
    {
      if (_sign != null)
        _sign.Save(name, style);
      else if (_zdo != null)
      {
        // A hub that is not loaded here: its ZDO still gets the name and the style.
        _zdo.SetOwner(ZDOMan.GetSessionID());
        _zdo.Set(HubRegistry.NameKey, HubSign.Clean(name));
        _zdo.Set(HubRegistry.StyleKey, style.Serialize());
        ModLog.Info("HubSignMenu: saved '" + HubSign.Clean(name) + "' on a hub that is not loaded");
        // A forced rescan, so the registry shows the new name at once.
        HubRegistry.All(true);
      }
      Close("saved");
    }

    public void Close(string why)
    {
      // Closing the window calls Closed through its callback; without a window, Closed is called
      // here directly.
      if (_window != null)
        _window.Close();
      else
        Closed();
      _window = null;
      ModLog.Verbose("HubSignMenu: closed (" + why + ")");
    }

    public int SavePreferred(SignStyle style)
    {
      try
      {
        File.WriteAllText(PrefPath, style.Serialize());
        // Returns the number of characters written, and 0 on failure.
        return style.Serialize().Length;
      }
      catch (Exception ex)
      {
        ModLog.Warn("HubSignMenu: could not save the preferred style: " + ex.Message);
        return 0;
      }
    }

    public SignStyle LoadPreferred()
    {
      try
      {
        // A missing file gives null, meaning there is no preferred style.
        return File.Exists(PrefPath) ? SignStyle.Parse(File.ReadAllText(PrefPath).Trim(), null) : null;
      }
      catch (Exception ex)
      {
        ModLog.Warn("HubSignMenu: could not read the preferred style: " + ex.Message);
        return null;
      }
    }

    /// <summary>Opens a loaded sign's window with its current name and style.</summary>
    internal static int Open(HubSign sign)
    {
      if (sign == null)
        return 0;
      return Show(new HubSignMenu(sign, null), sign.SignName, sign.Style);
    }

    /// <summary>Opens the editor for a hub by its ZDO; the loaded sign, if any, gets the
    /// previews.</summary>
    internal static int Open(HubInfo hub)
    {
      if (hub == null || hub.Zdo == null)
        return 0;
      HubSign sign = HubSign.Of(hub.Owner, hub.Number);
      SignStyle style = SignStyle.Parse(hub.Zdo.GetString(HubRegistry.StyleKey, ""), null);
      return Show(new HubSignMenu(sign, hub.Zdo), hub.Name, style);
    }

    private static int Show(HubSignMenu m, string name, SignStyle style)
    {
      // Only one sign window at a time: an open one is closed before the next opens.
      if (_open != null)
        _open.Close("another sign opened");
      m._view = new SignMenuView(m, name, style);
      m._window = KyUi.Open(
        "com.velvemex.SteveTheTroll",
        WindowId,
        m._view.Window,
        () => m.Closed());
      if (m._window == null)
      {
        ModLog.Warn("HubSignMenu: the window could not be opened");
        return 0;
      }
      _open = m;
      // The input lock is held only once the window really opened, and Closed releases it.
      UiInputLock.Hold(LockName);
      return 1;
    }

    /// <summary>Per-frame upkeep: closes the window when the hub is gone or on Escape.</summary>
    internal static void Tick()
    {
      HubSignMenu m = _open;
      if (m == null)
        return;
      if (m._sign == null && m._zdo == null)
      {
        m.Close("the hub is gone");
        return;
      }
      if (ZInput.GetKeyDown(KeyCode.Escape, true))
        m.Close("Escape");
    }

    private void Closed()
    {
      if (_sign != null)
        _sign.EndPreview();
      // Only the menu that is currently open clears the slot and releases the lock, so a menu that
      // was replaced cannot free the lock held by the new one.
      if (_open == this)
      {
        _open = null;
        UiInputLock.Release(LockName);
      }
    }
  }
}
