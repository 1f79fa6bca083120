using System;
using System.IO;

namespace SeldaVel
{
    // Packet observatory.
    //
    // One file, written only when observing is switched on, and never when
    // it is off. Ordinary players write nothing. When on, one short line
    // per message so that a log can be read after the session.
    //
    // The cap: the write is synchronous, so the number of lines per second
    // is limited.
    internal static class Obs
    {
        const int PER_SECOND = 20;
        const int PER_SECOND_ROUTE = 24;
        /// <summary>
        /// 4194304 bytes is 4 × 1024 × 1024, so rotation starts once the log passes 4 MiB.
        /// </summary>
        const long OLD_AFTER = 4194304L;

        static string _file;
        static int _sec;
        static int _inSec;
        static int _dropped;
        static int _secR;
        static int _inSecR;
        static int _droppedR;

        internal static void Init()
        {
            try
            {
                // When observing is off, _file stays null, and Budget, BudgetRoute and Raw then
                // write nothing.
                if (!Plugin.Observe.Value) { _file = null; return; }

                _file = Path.Combine(BepInEx.Paths.ConfigPath, "SeldaVel_observe.log");

                // Two generations only: a log over 4 MB becomes ".old".
                var fi = new FileInfo(_file);
                if (fi.Exists && fi.Length > OLD_AFTER)
                {
                    var old = _file + ".old";
                    // File.Move throws if the destination exists, so the previous ".old" must be
                    // removed first. Only the newest old generation is kept.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(_file, old);
                }

                // The blank line and banner mark where each session starts in a file that keeps
                // growing across sessions.
                File.AppendAllText(_file,
                    Environment.NewLine +
                    "===== session start " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | SeldaVel v3.3.7 =====" + Environment.NewLine);
            }
            catch (Exception e)
            {
                // Never fail silently.
                _file = null;
                // Init clears _file on any failure, so later calls stay silent rather than
                // throwing on every message.
                Plugin.Log.LogError("log init failed: " + e.Message);
            }
        }

        // true = spend the write; false = drop. Surplus is counted and
        // reported in the next second.
        internal static bool Budget()
        {
            try
            {
                // _file is null when observing is off.
                if (_file == null || !Plugin.Observe.Value) return false;

                // Seconds come from TickCount. Any change of the value, including its wrap to
                // negative, starts a fresh bucket.
                int s = Environment.TickCount / 1000;
                if (s != _sec)
                {
                    // The drop summary goes through Raw, bypassing the budget. It is written only
                    // when a later call arrives in a new second, so the final second's count can
                    // go unreported.
                    if (_dropped > 0) Raw("[KLP-CAP] " + _dropped + " weitere Zeile(n) in dieser Sekunde gezaehlt, nicht geschrieben.");
                    _sec = s; _inSec = 0; _dropped = 0;
                }
                // The counter is bumped before the comparison, so exactly PER_SECOND calls per
                // second return true. Call 21 and later are counted as dropped.
                if (++_inSec > PER_SECOND) { _dropped++; return false; }
                return true;
            }
            catch { return false; }
        }

        internal static void Say(string line)
        {
            if (Budget()) Raw(line);
        }

        // A separate per-second bucket for per-item attribution lines, so
        // they do not eat the diagnostic budget.
        internal static bool BudgetRoute()
        {
            try
            {
                if (_file == null || !Plugin.Observe.Value) return false;
                int s = Environment.TickCount / 1000;
                // These counters are independent of _sec and _inSec, so route lines and diagnostic
                // lines each get their own allowance of 20 or 24 per second.
                if (s != _secR)
                {
                    if (_droppedR > 0) Raw("[KLP-CAP-ROUTE] " + _droppedR + " Zuordnungszeile(n) in dieser Sekunde verworfen - sie werden beim naechsten Durchgang erneut versucht.");
                    _secR = s; _inSecR = 0; _droppedR = 0;
                }
                if (++_inSecR > PER_SECOND_ROUTE) { _droppedR++; return false; }
                return true;
            }
            catch { return false; }
        }

        internal static void Raw(string line)
        {
            try
            {
                // Raw is also called directly for the cap summaries, so it does its own null check
                // rather than relying on the budget.
                if (_file == null) return;
                File.AppendAllText(_file, DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
