/*
 * Fetches the update manifest and installs this platform's game package into the root folder. Run
 * reads installed.json and downloads the manifest. If the version strings differ, it downloads the
 * package zip, checks its SHA-256, extracts it over the root folder, and only then saves the
 * fetched manifest bytes as installed.json. Download reports progress and checks for cancellation
 * through IUpdateView. On failure it returns null and records the reason in the result's Outcome,
 * and Run returns as soon as it sees null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VoxelFPS.Launcher
{
    /// <summary>
    /// Download sets Offline, Refused, Busy, Cancelled or Failed; Run sets Updated, UpToDate or
    /// Failed.
    /// </summary>
    public enum UpdateOutcome { Updated, UpToDate, Offline, Refused, Busy, Cancelled, Failed }

    internal interface IFlowView : IUpdateView
    {
        void Info(string text);
    }

    public interface IUpdateView
    {
        void Status(string text);
        void Progress(long done, long total);
        /// <summary>
        /// Polled after each chunk a download reads.
        /// </summary>
        bool Cancelled { get; }
    }

    /// <summary>
    /// latest.json, as served and as installed.
    /// </summary>
    public sealed class Manifest
    {
        public string Version;
        public int Launcher;
        public string LauncherSha256;
        /// <summary>
        /// Keyed by platform key. A missing key throws inside Run's try, which ends as Failed.
        /// </summary>
        public Dictionary<string, Package> Packages;
    }

    /// <summary>
    /// One platform's game: Url is relative to the base URL, Exe to the root folder.
    /// </summary>
    public sealed class Package
    {
        public string Url;
        public string Sha256;
        public string Exe;
    }

    public sealed class UpdateResult
    {
        public UpdateOutcome Outcome;
        /// <summary>
        /// The fetched manifest, or the installed one when the server could not be asked.
        /// </summary>
        public Manifest Manifest;
        /// <summary>
        /// True if a game was installed before the run, or once this run's install completes.
        /// </summary>
        public bool CanPlay;
    }

    /// <summary>
    /// Installs this platform's game from latest.json into the root folder.
    /// </summary>
    public sealed class UpdateService
    {
        /// <summary>
        /// Win32NT selects the windows package, and any other platform selects mac.
        /// </summary>
        public static readonly string Platform = Environment.OSVersion.Platform == PlatformID.Win32NT ? LauncherInfo.Windows : LauncherInfo.Mac;
        /// <summary>
        /// One client shared by all instances and runs.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        private readonly Options options;
        private readonly Action<string> log;
        public UpdateService(Options options, Action<string> log)
        {
            this.options = options;
            this.log = log;
        }
        private string InstalledPath { get { return Path.Combine(options.Root, "installed.json"); } }
        /// <summary>
        /// The installed game's manifest, or null.
        /// </summary>
        public Manifest Installed()
        {
            return File.Exists(InstalledPath) ? JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(InstalledPath)) : null;
        }
        public UpdateResult Run(IUpdateView view)
        {
            Manifest installed = Installed();
            // Starting from the installed manifest keeps the game playable when checking or
            // downloading fails.
            UpdateResult r = new UpdateResult { Manifest = installed, CanPlay = installed != null };
            try
            {
                view.Status("Проверяю обновления…");
                byte[] json = Download(LauncherInfo.ManifestName, null, view, r);
                if (json == null) return r;
                r.Manifest = JsonConvert.DeserializeObject<Manifest>(Encoding.UTF8.GetString(json));
                // Plain string equality, so any different version, older or newer, is installed.
                if (installed != null && installed.Version == r.Manifest.Version)
                {
                    r.Outcome = UpdateOutcome.UpToDate;
                    return r;
                }
                Package p = r.Manifest.Packages[Platform];
                view.Status("Загружаю игру " + r.Manifest.Version + "…");
                byte[] zip = Download(p.Url, p.Sha256, view, r);
                if (zip == null) return r;
                using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
                {
                    foreach (ZipArchiveEntry e in archive.Entries)
                    {
                        string path = Path.Combine(options.Root, e.FullName);
                        // Parent folders are created first, because extraction writes only the
                        // file itself.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Folders come as entries with no name.
                        if (e.Name != "") e.ExtractToFile(path, true);
                    }
                }
                // installed.json is written last, so an interrupted extraction leaves the old
                // version recorded and the next run installs again.
                File.WriteAllBytes(InstalledPath, json);
                log("установлена " + r.Manifest.Version);
                r.CanPlay = true;
                r.Outcome = UpdateOutcome.Updated;
            }
            catch (Exception e)
            {
                log("обновление не удалось: " + e);
                r.Outcome = UpdateOutcome.Failed;
            }
            return r;
        }
        /// <summary>
        /// A file from the base URL, checked if a SHA-256 is given; else null, with the outcome in r.
        /// </summary>
        public byte[] Download(string name, string sha256, IUpdateView view, UpdateResult r)
        {
            // The name is resolved as a relative URI, so a base URL without a trailing slash loses
            // its last path segment.
            Uri url = new Uri(new Uri(options.BaseUrl), name);
            log("загрузка " + url);
            MemoryStream data = new MemoryStream();
            try
            {
                // ResponseHeadersRead lets the body be read in chunks, so progress can be reported
                // during the download.
                using (HttpResponseMessage response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    int code = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        log("ответ сервера: " + code);
                        // 503 and 429 count as Busy, and any other error status as Refused.
                        r.Outcome = code == 503 || code == 429 ? UpdateOutcome.Busy : UpdateOutcome.Refused;
                        return null;
                    }
                    Stream s = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                    byte[] buffer = new byte[81920];
                    int n;
                    while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancelling between chunks discards the partial data.
                        if (view.Cancelled)
                        {
                            r.Outcome = UpdateOutcome.Cancelled;
                            return null;
                        }
                        data.Write(buffer, 0, n);
                        view.Progress(data.Length, response.Content.Headers.ContentLength ?? -1);
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                log("сервер недоступен: " + e.Message);
                r.Outcome = UpdateOutcome.Offline;
                return null;
            }
            byte[] bytes = data.ToArray();
            using (SHA256 sha = SHA256.Create())
            {
                // The hash is compared as hex digits ignoring case; with no hash given, as for the
                // manifest, the bytes are returned unchecked.
                if (sha256 == null || BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Equals(sha256, StringComparison.OrdinalIgnoreCase)) return bytes;
            }
            log("контрольная сумма не совпала");
            r.Outcome = UpdateOutcome.Failed;
            return null;
        }
    }
}
