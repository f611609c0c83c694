/*
 * Downloads an update installer for a given version into a machine-wide Updates folder and reports
 * success as a bool. GetAsync holds a named event as a lock across processes, then creates the
 * folder if needed, parses the URL, builds the target path with GetInstallerPath and calls
 * DownloadInstallerFile. A file already at that path counts as a finished download. A quirk entry
 * can replace the computed installer path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Debugging;
using JetBrains.Annotations;
using NLog;

namespace Velbelor.Windows.Updater
{
	internal static class InstallerDownloader
	{
		/// <summary>
		/// Read once when the type initializes, so later changes to the quirk container under this
		/// key are not looked up again.
		/// </summary>
		private static readonly QuirkContainer DebugOverrides = Quirks.Instance["InstallerDownloader"];
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The event name is shared by every process that opens it, so changing it breaks mutual
		/// exclusion with other copies using the old name.
		/// </summary>
		private const string SingleEventHandler = "Velbelor.Windows.Logic.Updater.SingleEventHandler";

		private const string InstallerPathKey = "InstallerPath";

		public static async Task<bool> GetAsync([NotNull] Version newVersion, [NotNull] String downloadUrl)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(GetAsync), newVersion, downloadUrl);
			// The event starts signaled and auto-resets, so the first WaitOne passes and closes
			// it. Each later caller blocks until Set, which makes it act as a lock.
			using (var eventWaitHandle = new EventWaitHandle(true, EventResetMode.AutoReset, SingleEventHandler))
			{
				// Waits with no timeout, so a holder that never reaches Set blocks every other
				// caller.
				eventWaitHandle.WaitOne();

				try
				{
					string updaterFolder = GetUpdaterFolder();
					Logger.Info(CultureInfo.InvariantCulture, "{0}: Updater folder is '{1}'.", nameof(GetAsync), updaterFolder);
					if (!Directory.Exists(updaterFolder))
					{
						Logger.Info(CultureInfo.InvariantCulture, "{0}: Updater folder does not exist, going to create it.",
						            nameof(GetAsync));
						Directory.CreateDirectory(updaterFolder);
					}

					Uri uri;
					// A malformed URL is logged and returns false, after the folder has already
					// been created.
					try
					{
						uri = new Uri(downloadUrl);
					}
					catch (Exception exception)
					{
						Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Failed to parse download url '{1}'.", nameof(GetAsync), downloadUrl);
						return false;
					}

					string installerPath = GetInstallerPath(newVersion);

					Logger.Info(CultureInfo.InvariantCulture, "{0}: Going to download installer file from '{1}' to '{2}'.", nameof(GetAsync), downloadUrl, installerPath);
					bool result = await DownloadInstallerFile(installerPath, uri);

					if (result)
					{
						Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file downloaded successfully.", nameof(GetAsync));
					}
					else
					{
						Logger.Info(CultureInfo.InvariantCulture, "{0}: Failed to download update file.", nameof(GetAsync));
					}

					return result;
				}
				finally
				{
					// Runs on every exit path, including the early return and exceptions, so the
					// next waiter is always released.
					eventWaitHandle.Set();
				}
			}
		}

		public static string GetInstallerPath([NotNull] Version newVersion)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(GetInstallerPath), newVersion);

			// An override is returned verbatim, bypassing both the version-based name and the
			// Updates folder.
			if (DebugOverrides.PropertyNames.Contains(InstallerPathKey))
			{
				var installerPath = DebugOverrides.Get<String>(InstallerPathKey).Value;
				Logger.Info(CultureInfo.InvariantCulture, "{0}: Installer path is quirked to '{1}'.", nameof(GetInstallerPath), installerPath);
				return installerPath;
			}

			// Version 2.13.4 becomes "2.13.4" and then "2134", giving VelbelorForWindows2134.exe.
			// ToString(3) throws when the build component is undefined.
			string versionText = newVersion.ToString(3).Replace(".", string.Empty);
			var file = String.Format("VelbelorForWindows{0}.exe", versionText);
			string result = Path.Combine(GetUpdaterFolder(), file);
			Logger.Info(CultureInfo.InvariantCulture, "{0}: Installer path is '{1}'.", nameof(GetInstallerPath), result);
			return result;
		}

		private static async Task<bool> DownloadInstallerFile([NotNull] String installerPath, [NotNull] Uri downloadUrl)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(DownloadInstallerFile), installerPath, downloadUrl);

			// Any existing file is accepted without a request or a check of its content.
			if (File.Exists(installerPath))
			{
				Logger.Info(CultureInfo.InvariantCulture, "{0}: Installer file '{1}' already exists.", nameof(DownloadInstallerFile), installerPath);
				return true;
			}

			try
			{
				Logger.Info(CultureInfo.InvariantCulture, "{0}: Downloading from '{1}' to '{2}'.", nameof(DownloadInstallerFile), downloadUrl, installerPath);
				using (var client = new WebClient())
				{
					// Network or IO failures surface here and are turned into false by the catch
					// below.
					await client.DownloadFileTaskAsync(downloadUrl, installerPath);
				}

				Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file downloaded successfully.", nameof(DownloadInstallerFile));
				return true;
			}
			catch (Exception exception)
			{
				Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Failed to download update file.",
							 nameof(DownloadInstallerFile));
				return false;
			}
		}

		[NotNull]
		private static string GetUpdaterFolder()
		{
			Logger.Trace(nameof(GetUpdaterFolder));
			// Uses CommonApplicationData, which is shared by all users of the machine rather than
			// per user.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velbelor", "Updates");
		}
	}
}
