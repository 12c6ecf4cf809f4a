/*
 * Reads paired command-line flags into Options, runs the LauncherForm window, and returns the
 * form's ExitCode as the process exit code. Speedometer turns progress counts into a line of text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace VoxelFPS.Launcher
{
    public sealed class Options
    {
        /// <summary>
        /// Without --root, files live next to the launcher executable.
        /// </summary>
        public string Root = Path.GetDirectoryName(Application.ExecutablePath);
        public string BaseUrl = LauncherInfo.DefaultBaseUrl;
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Options options = new Options();
            // Flags are read only at even positions, and a trailing unpaired argument is ignored.
            // With "x --root a", the pair ("x", "--root") is checked and the loop stops, so Root
            // keeps its default.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--root") options.Root = Path.GetFullPath(args[i + 1]);
                if (args[i] == "--url") options.BaseUrl = args[i + 1].TrimEnd('/') + "/";
            }
            LauncherForm form = new LauncherForm(options);
            Application.Run(form);
            return form.ExitCode;
        }
    }

    /// <summary>
    /// Megabytes done of total, and the speed since the download began.
    /// </summary>
    internal sealed class Speedometer
    {
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Byte count at the moment the current download was first seen, so speed counts only bytes
        /// since then.
        /// </summary>
        private long from;
        private long size;
        public string Line(long done, long total)
        {
            // Another total means another download.
            if (total != size) { clock.Restart(); from = done; size = total; }
            double mb = 1024 * 1024;
            // The 0.001 s floor avoids dividing by zero on the first call. For example, 10 MB over
            // 2 s gives 5.0 МБ/с.
            double speed = (done - from) / mb / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} / {1:0.0} МБ · {2:0.0} МБ/с", done / mb, total / mb, speed);
        }
    }
}
