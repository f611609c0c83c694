/*
 * Integer outcome codes for the updater, from zero for success up to five for a failed file
 * download.
 */
namespace Velbelor.Windows.Updater
{
    internal static class ExitCode
    {
        public const int Success = 0;

        public const int UpdateAvailable = 1;

        public const int UpdaterIsRunning = 2;

        public const int UpdaterFailure = 3;

        public const int UpdateConfigurationDownloadFailed = 4;

        public const int UpdateFileDownloadFailed = 5;
    }
}
