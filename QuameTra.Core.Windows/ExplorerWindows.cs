using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using QuameTra.Core;

namespace QuameTra.Core.Windows;

/// <summary>
/// Lets Explorer windows go from a folder and brings them back; Shell.Application's windows are
/// handled as dynamic. Windows showing the folder or anything below it move to its parent, and
/// later return to where they were.
/// </summary>
public sealed class ExplorerWindows : IFolderWindows
{
    static readonly TimeSpan NavigateWait = TimeSpan.FromSeconds(3);

    ILauncherLog _log;
    readonly List<object> _left;

    public ExplorerWindows(ILauncherLog log)
    {
        _log = log;
        _left = new();
    }

    public IReadOnlyList<string> Leave(string root)
    {
        // Windows left over from an earlier Leave without a Return are dropped here.
        _left.Clear();
        // Trimming trailing separators lets the equality and root + '\\' prefix tests in
        // IsAtOrBelow match; a drive root has no parent, so nothing is moved.
        var norm = Path.GetFullPath(root).TrimEnd('\\', '/');
        var parent = Path.GetDirectoryName(norm);
        var closed = new List<string>();
        if (parent is null) return closed;

        foreach (var w in Windows())
        {
            var shown = Shown(w);
            // The prefix check adds a separator so a sibling such as "root2" is not treated as
            // inside "root".
            if (shown is null || !IsAtOrBelow(shown, norm)) continue;
            try
            {
                ((dynamic)w).Navigate(parent);
                // A window is recorded only after Navigate succeeds, keeping _left and closed
                // aligned index for index.
                _left.Add(w);
                closed.Add(shown);
            }
            catch (Exception ex) when (ex is COMException or RuntimeBinderException)
            {
                _log.Warn("explorer.leave.failed", ex);
            }
        }
        // Explorer lets go asynchronously even when it looks done, and too early it still holds
        // the folder, so this waits, within a limit.
        var sw = Stopwatch.StartNew();
        // Polls every 100 ms until each moved window reports the parent, giving up after
        // NavigateWait (3 s); returning before arrival can leave the folder held by a window still
        // navigating.
        while (sw.Elapsed < NavigateWait
            && _left.Any(w => !string.Equals(Shown(w), parent, StringComparison.OrdinalIgnoreCase)))
            Thread.Sleep(100);
        return closed;
    }

    public void Return(IReadOnlyList<string> folders)
    {
        // Pairs folders[i] with _left[i] by index, so folders must keep the order Leave returned;
        // extra entries on either side are ignored.
        for (var i = 0; i < Math.Min(folders.Count, _left.Count); i++)
        {
            if (!Directory.Exists(folders[i])) continue;   // a folder that is gone is not returned to
            try { ((dynamic)_left[i]).Navigate(folders[i]); }
            catch (Exception ex) when (ex is COMException or RuntimeBinderException)
            {
                _log.Warn("explorer.return.failed", ex);
            }
        }
        _left.Clear();
    }

    List<object> Windows()
    {
        var list = new List<object>();
        try
        {
            var shell = Type.GetTypeFromProgID("Shell.Application");
            var app = shell is null ? null : Activator.CreateInstance(shell);
            if (app is null) return list;
            // Windows() is copied into a list so the COM collection is enumerated only once.
            foreach (var w in (IEnumerable)((dynamic)app).Windows()) list.Add(w);
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException)
        {
            _log.Warn("explorer.list.failed", ex);
        }
        return list;
    }

    static string? Shown(object w)
    {
        try
        {
            string? p = ((dynamic)w).Document.Folder.Self.Path;
            return p is not null && Path.IsPathFullyQualified(p)
                ? Path.GetFullPath(p).TrimEnd('\\', '/')
                : null;   // a path that is not fully qualified is not handled
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException or ArgumentException)
        {
            return null;   // a window whose folder cannot be read is simply not kept
        }
    }

    static bool IsAtOrBelow(string path, string root)
        => path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + '\\', StringComparison.OrdinalIgnoreCase);
}
