/*
 * Runs one update pass through UpdateService, maps its outcome to a Next value for the caller, and
 * can replace the launcher or start the installed game. Step stores the pass's result in Result,
 * and Explain and UpdateLauncher read that field, so Explain is meaningful only after Step. The
 * constructor creates the Root folder before anything else, and every message goes through Log to
 * launcher.log in that folder, including the service's own messages.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace VoxelFPS.Launcher
{
    /// <summary>
    /// One run: update the game, then the launcher, and say what comes next.
    /// </summary>
    internal sealed class Flow
    {
        /// <summary>
        /// Play covers a current game or an offline but playable one, and Restarted follows a
        /// launcher swap. Exit follows a cancel, and Error covers every outcome not mapped to
        /// something else.
        /// </summary>
        public enum Next { Play, Busy, Restarted, Exit, Error }
        private readonly Options options;
        private readonly IFlowView view;
        private readonly UpdateService service;
        /// <summary>
        /// Overwritten by each Step call, so a reused Flow only reports its latest pass.
        /// </summary>
        public UpdateResult Result;
        public Flow(Options options, IFlowView view)
        {
            this.options = options;
            this.view = view;
            // Runs first so the Log calls made by the service and by Step have a folder to append
            // to; an existing folder is left alone.
            Directory.CreateDirectory(options.Root);
            service = new UpdateService(options, Log);
        }
        public Next Step()
        {
            Result = service.Run(view);
            // A launcher update is only tried when the manifest came from a successful check,
            // never from an Offline result.
            bool current = Result.Outcome == UpdateOutcome.Updated || Result.Outcome == UpdateOutcome.UpToDate;
            // When the manifest says launcher Version + 1 and the swap succeeds, Step returns
            // Restarted and skips the outcome log. When the swap fails, the switch below maps
            // whatever outcome Result then holds.
            if (current && Result.Manifest.Launcher > LauncherInfo.Version && UpdateLauncher()) return Next.Restarted;
            Log("итог: " + Result.Outcome);
            switch (Result.Outcome)
            {
                case UpdateOutcome.Busy: return Next.Busy;
                case UpdateOutcome.Cancelled: return Next.Exit;
                case UpdateOutcome.Updated:
                case UpdateOutcome.UpToDate: return Next.Play;
                // Offline leads to play only when CanPlay says a game is installed.
                case UpdateOutcome.Offline: return Result.CanPlay ? Next.Play : Next.Error;
                default: return Next.Error;
            }
        }
        /// <summary>
        /// Replaces and restarts the launcher; false, with the outcome in Result, when it cannot.
        /// </summary>
        private bool UpdateLauncher()
        {
            view.Info("Обновляю лаунчер…");
            // Downloaded bytes are checked against LauncherSha256; a null means the download
            // failed.
            byte[] data = service.Download(LauncherInfo.DownloadName, Result.Manifest.LauncherSha256, view, Result);
            if (data == null) return false;
            string exe = Path.Combine(options.Root, LauncherInfo.LauncherFileName);
            // Writing to a .new file first means a failed write leaves the current exe untouched.
            File.WriteAllBytes(exe + ".new", data);
            // Windows will not overwrite a running exe, but lets it be renamed.
            File.Delete(exe + ".old");
            // File.Move throws when the target exists, so the previous .old is deleted first.
            // Deleting a missing file does not throw.
            if (File.Exists(exe)) File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
            // The new launcher gets the same root and URL, quoted so paths with spaces survive.
            // This process is not stopped here.
            Process.Start(new ProcessStartInfo(exe, "--root \"" + options.Root + "\" --url \"" + options.BaseUrl + "\"") { UseShellExecute = false });
            Log("лаунчер обновлён до v" + Result.Manifest.Launcher);
            return true;
        }
        public string Explain()
        {
            switch (Result.Outcome)
            {
                case UpdateOutcome.Updated: return "Игра обновлена.";
                case UpdateOutcome.UpToDate: return "Игра уже обновлена.";
                case UpdateOutcome.Offline: return Result.CanPlay ? "Нет связи — запускаю игру." : "Нет связи, а игра не установлена.";
                case UpdateOutcome.Busy: return "Сервер занят, жду…";
                case UpdateOutcome.Refused: return "Сервер отклонил запрос.";
                case UpdateOutcome.Cancelled: return "Отменено.";
                default: return "Обновление не удалось.";
            }
        }
        public void Log(string text)
        {
            // Each call appends one timestamped line, for example "2024-01-02 03:04:05 text".
            File.AppendAllText(Path.Combine(options.Root, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
        }
        /// <summary>
        /// Starts the installed game in its folder; false, logged, when it cannot.
        /// </summary>
        public bool Launch()
        {
            try
            {
                // The exe path comes from the installed manifest's package for this platform. A
                // missing install, a missing platform key and a failed start all end in the catch.
                string exe = Path.Combine(options.Root, service.Installed().Packages[UpdateService.Platform].Exe);
                Log("запуск " + exe);
                // The working directory is the game's own folder, so relative paths inside the
                // game resolve there.
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
                return true;
            }
            catch (Exception e)
            {
                Log("игра не запустилась: " + e.Message);
                return false;
            }
        }
    }
}
