/*
 * Shows a SelterelShell inside a game overlay and removes it again, and also supplies two API root
 * URLs that environment variables can override. TryShow finds the overlay's inner content
 * container by reflection, dims the stock children and adds the shell in front. It then remembers
 * the overlay weakly and hides any different overlay shown before. HideHost removes the shell and
 * hides the remembered overlay. Both share _shell and _lastOverlay under Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;
using System.Text.Json;
using System.Reflection;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using osu.Game.Graphics.UserInterface;
using osu.Game.Beatmaps;
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Shapes;
using osu.Framework.Graphics.Textures;
using osu.Framework.Graphics.Sprites;
using osu.Framework.Input.Events;
using osu.Framework.Localisation;
using osuTK;
using osuTK.Input;

namespace Selterel.LazerPatch;

public static partial class SelterelNativeOverlay
{
    internal static string PresenceApiRoot
    {
        get
        {
            // A non-blank SELTEREL_PRESENCE_API_ROOT wins, trimmed as ApiRoot's setting is.
            var overridden = Environment.GetEnvironmentVariable("SELTEREL_PRESENCE_API_ROOT");
            if (!string.IsNullOrWhiteSpace(overridden))
                return overridden.TrimEnd('/');
            // Used only when the environment variable is unset or blank.
            return "https://game.example/api";
        }
    }

    public static string ApiRoot
    {
        get
        {
            // A non-blank SELTEREL_API_ROOT wins, with trailing slashes stripped so
            // appended "/api/..." paths do not get a double slash.
            var overridden = Environment.GetEnvironmentVariable("SELTEREL_API_ROOT");
            if (!string.IsNullOrWhiteSpace(overridden))
                return overridden.TrimEnd('/');
            return "https://api.game.example";
        }
    }

    /// <summary>
    /// Returns false when the overlay is not a Container or when any step throws; the failure is
    /// only logged.
    /// </summary>
    public static bool TryShow(object overlay, string path)
    {
        if (overlay is not Container host) return false;
        try
        {
            object? previous = null;
            // Only a still-live overlay other than this one counts as previous, and it is hidden
            // only after the new shell is in place.
            if (_lastOverlay != null && _lastOverlay.TryGetTarget(out var old) && !ReferenceEquals(old, overlay)) previous = old;
            lock (Gate)
            {
                // Dropping any earlier shell first means at most one shell exists at a time.
                if (_shell != null) { try { (_shell.Parent as Container)?.Remove(_shell, true); } catch { } _shell = null; }
                var container = host;
                try
                {
                    // Base types are walked by hand below because FlattenHierarchy does not return
                    // private fields declared on base classes.
                    var contentField = overlay.GetType().GetField("content", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    if (contentField == null)
                        for (var t = overlay.GetType().BaseType; t != null && contentField == null; t = t.BaseType)
                            contentField = t.GetField("content", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // If no Container-typed content field is found, the shell goes into the
                    // overlay itself.
                    if (contentField?.GetValue(overlay) is Container contentHost) container = contentHost;
                }
                catch { }
                DimStockChildren(container);
                // float.MinValue depth draws the shell in front of its siblings, and HideHost is
                // what the shell calls to close.
                _shell = new SelterelShell(HideHost) { Depth = float.MinValue, AlwaysPresent = true };
                container.Add(_shell);
                // A weak reference lets the overlay be collected; HideHost and the next TryShow
                // just skip it then.
                _lastOverlay = new WeakReference<object>(overlay);
                _shell.Navigate(path, true);
                Dbg($"native show path={path} type={overlay.GetType().FullName} host={container.GetType().Name}");
                if (IsTabbedOverlay(overlay))
                    ScheduleTabbedReplacement(overlay, path);
                // The probe runs only when the variable is exactly "1".
                if (string.Equals(Environment.GetEnvironmentVariable("SELTEREL_NATIVE_PROBE"), "1", StringComparison.Ordinal))
                    _shell.ScheduleRouteProbe();
                if (previous != null)
                    HideOverlay(previous);
                return true;
            }
        }
        catch (Exception ex)
        {
            Dbg("TryShow failed: " + ex);
            return false;
        }
    }

    public static void HideHost()
    {
        try
        {
            object? overlay = null;
            if (_lastOverlay != null && _lastOverlay.TryGetTarget(out var old)) overlay = old;
            lock (Gate)
            {
                if (_shell != null)
                {
                    try { (_shell.Parent as Container)?.Remove(_shell, true); } catch { }
                    _shell = null;
                }
                // Clearing the reference stops a later TryShow from hiding this overlay a second
                // time.
                _lastOverlay = null;
            }
            if (overlay != null) HideOverlay(overlay);
        }
        catch (Exception ex) { Dbg("HideHost: " + ex.Message); }
    }

    private static void HideOverlay(object overlay)
    {
        // A parameterless Hide is looked up by reflection, and if none exists nothing happens.
        overlay.GetType().GetMethod("Hide", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(overlay, null);
    }
}
