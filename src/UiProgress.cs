/*
 * Drives the progress bars and texts on the Main window from worker code. Init stores a weak
 * reference to the window and resets the counters. The batch methods update the overall bar, and
 * the system methods update the per-system bar and the remaining-time bar. Each update is posted
 * to the window's dispatcher and applied through reflection by element name, so a missing element
 * or a failing setter is silently skipped.
 */
using System;
using System.Reflection;
using System.Windows.Threading;

namespace MechanicalHangers
{ 
internal static class UiProgress
{
    private static readonly object _lock = new object();
    /// <summary>
    /// The reference is weak, so a closed window can be collected; once its target is gone, OnUI
    /// does nothing.
    /// </summary>
    private static WeakReference<Main> _winRef = new WeakReference<Main>(null);

    private static int _batchTotal = 0;   // toplam seçili sistem sayısı
    private static int _batchDone = 0;   // bitti sayısı
    

    private static int _systemTotalLines = 0;

    // Main açılırken çağır:
    public static void Init(Main win)
    {
        lock (_lock)
        {
            _winRef = new WeakReference<Main>(win);
            _batchTotal = 0; _batchDone = 0;
            _systemTotalLines = 0;
        }
    }

    /// <summary>
    /// The action runs at Background priority on the window's dispatcher. It is queued rather than
    /// run inline, and any exception it throws is swallowed.
    /// </summary>
    private static void OnUI(Action<Main> act)
    {
        if (_winRef != null && _winRef.TryGetTarget(out var win) && win != null)
        {
            if (win.Dispatcher != null)
            {
                win.Dispatcher.BeginInvoke(new Action(() => { try { act(win); } catch { } }),
                                           DispatcherPriority.Background);
                return;
            }
            try { act(win); } catch { }
        }
    }

    private static object Find(Main w, string name) { try { return w.FindName(name); } catch { return null; } }
    /// <summary>
    /// Sets a value only if the target has a public writable property of that name. The value is
    /// passed as-is, so progress values arrive as double and texts as string.
    /// </summary>
    private static void SetProp(object target, string prop, object value)
    {
        if (target == null) return;
        var pi = target.GetType().GetProperty(prop, BindingFlags.Instance | BindingFlags.Public);
        if (pi != null && pi.CanWrite)
        {
            try { pi.SetValue(target, value, null); } catch { }
        }
    }
    private static void SetText(Main w, string element, string text)
    {
        SetProp(Find(w, element), "Text", text);
    }
    private static void SetProgressRange(Main w, string bar, double min, double max, double value)
    {
        var p = Find(w, bar);
        SetProp(p, "Minimum", min);
        SetProp(p, "Maximum", max);
        SetProp(p, "Value", value);
    }


    private static void SetProgressValue(Main w, string bar, double value)
    {
        SetProp(Find(w, bar), "Value", value);
    }


    // ======= BATCH =======
    public static void BatchBegin(int totalSystems)
    {
        lock (_lock)
        {
            _batchTotal = totalSystems > 0 ? totalSystems : 0;
            _batchDone = 0;
        }
        OnUI(w =>
        {
            SetProgressRange(w, "OverAllProgressBar", 0, 100, 0);
            SetText(w, "ProgressText", "Overall progress: 0%");
        });
    }

    // Sistem bir kez bittiğinde ÇAĞIR!
    public static void SystemDone(int systemsDone, int totalSystems)
    {
        // The percentage comes from the arguments, not from the stored batch counts, and is
        // clamped to 0–100. For example, 1 done of 4 gives 25, shown as "Overall progress: 25%".
        double pct = 0;
        if (totalSystems > 0 && systemsDone >= 0)
        {
            pct = 100.0 * systemsDone / totalSystems;
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
        }

        OnUI(w =>
        {
            SetProgressValue(w, "OverAllProgressBar", pct);
            SetText(w, "ProgressText", "Overall progress: " + pct.ToString("0") + "%");
        });
    }

    // Toplu işlem tamam
    public static void BatchDone()
    {
        // The done count is set to the total and the bar is forced to 100, whatever was last
        // reported.
        lock (_lock) { _batchDone = _batchTotal; }
        OnUI(w =>
        {
            SetProgressValue(w, "OverAllProgressBar", 100);
            SetText(w, "ProgressText", "Overall progress: 100%");
        });
    }

    // ======= SYSTEM (alt ilerleme) =======
    public static void SystemBegin(string systemName)
    {
        OnUI(w =>
        {
            SetProgressRange(w, "SystemProgressBar", 0, 100, 0);
            string sys = string.IsNullOrEmpty(systemName) ? "-" : systemName;
            SetText(w, "SystemProgressText", "Analyzing: " + sys);
            SetText(w, "RemainingTimeText", "Remaining time for current system: Calculating...");
            // The remaining-time bar starts full and drops as SystemTick raises the system bar.
            SetProgressRange(w, "RemainingTimeProgressBar", 0, 100, 100);
        });
    }

    // Toplam hat sayısı bilinince
    public static void SystemSetTotal(int totalLines)
    {
        // SystemTick reads this total, so it must be set first; until then every tick gives 0%.
        lock (_lock) { _systemTotalLines = totalLines > 0 ? totalLines : 0; }
        OnUI(w =>
        {
            SetText(w, "SystemProgressText", "Lines: " + totalLines.ToString());
            SetProgressValue(w, "SystemProgressBar", 0);
        });
    }

    // Her hat bitince (sadece alt bar için)
    public static void SystemTick(int currentLineIndex)
    {
        int total;
        lock (_lock) { total = _systemTotalLines; }
        double pct = 0;
        // With 200 lines and index 50, pct is 25, so the system bar shows 25 and the remaining bar
        // 75. An index past the total is clamped to 100.
        if (total > 0 && currentLineIndex >= 0)
        {
            pct = 100.0 * currentLineIndex / total;
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
        }

        OnUI(w =>
        {
            SetProgressValue(w, "SystemProgressBar", pct);
            SetText(w, "SystemProgressText", "Current line: " + currentLineIndex.ToString() + " / " + total.ToString());
            SetProgressValue(w, "RemainingTimeProgressBar", 100 - pct);
        });
    }

    
}
}
