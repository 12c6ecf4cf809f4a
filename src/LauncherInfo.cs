/*
 * Fixed settings for the launcher: its version, the default update server, the manifest and
 * launcher file names, and the platform keys for packages.
 */
namespace VoxelFPS.Launcher
{
    public static class LauncherInfo
    {
        public const int Version = 1;
        public const string DefaultBaseUrl = "https://updates.example/";
        public const string ManifestName = "latest.json";
        public const string LauncherFileName = "VoxelFPS Launcher.exe";
        public const string DownloadName = "VoxelFPS-Launcher.exe";
        public const string Windows = "windows";
        public const string Mac = "mac";
    }
}
