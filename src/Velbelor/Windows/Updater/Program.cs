/*
 * Runs the updater from the command line. It parses the arguments and holds a named mutex so that
 * only one updater runs at a time. It reads an XML update description from the URL in the app
 * settings and compares that version with this assembly's version. It then either reports the
 * result, or downloads the installer under a WPF window and starts the installer only if its
 * signing certificate hashes to an allowed thumbprint. Every outcome, including any exception, is
 * returned as an ExitCode value.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using JetBrains.Annotations;
using NLog;

namespace Velbelor.Windows.Updater
{
	internal static class Program
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		private const string SingleInstanceMutex = "Velbelor.Windows.Updater.SingleInstance";

		private const string UpdateConfigurationUrlKey = "UpdateConfigurationUrl";

		[STAThread]
		internal static int Main([NotNull] string[] args)
		{
			try
			{
				// Parsing happens before the mutex is taken, so bad arguments end in the outer
				// catch as UpdaterFailure.
				UpdaterParameters parameters = UpdaterParameters.Parse(args);
				using (var mutex = new Mutex(false, SingleInstanceMutex))
				{
					// A zero timeout does not block: if another process owns the mutex, this
					// returns false at once.
					if (!mutex.WaitOne(0))
					{
						Logger.Info(CultureInfo.InvariantCulture, "{0}: Another updater is running.", nameof(Main));
						return ExitCode.UpdaterIsRunning;
					}

					try
					{
						return Update(parameters);
					}
					finally
					{
						// The mutex is released only on the path where WaitOne succeeded, because
						// releasing a mutex that is not owned throws.
						mutex.ReleaseMutex();
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Update failed.", nameof(Main));
				return ExitCode.UpdaterFailure;
			}
		}

		private static int Update([NotNull] UpdaterParameters parameters)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(Update), parameters.CheckOnly, parameters.WaitForExit);

			Version newVersion;
			string downloadUrl;
			try
			{
				// A missing key, an unreachable URL, malformed XML or a missing or unparsable
				// Version attribute all throw inside this try and give
				// UpdateConfigurationDownloadFailed.
				string configurationUrl = ConfigurationManager.AppSettings[UpdateConfigurationUrlKey];
				Logger.Info(CultureInfo.InvariantCulture, "{0}: Reading update configuration from '{1}'.", nameof(Update), configurationUrl);
				using (var client = new WebClient())
				{
					// The expected response is a single element with Version and Url attributes,
					// for example <Update Version="2.0" Url="..."/>.
					XElement update = XElement.Parse(client.DownloadString(configurationUrl));
					newVersion = new Version((string)update.Attribute("Version"));
					downloadUrl = (string)update.Attribute("Url");
				}
			}
			catch (Exception exception)
			{
				Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Failed to read update configuration.", nameof(Update));
				return ExitCode.UpdateConfigurationDownloadFailed;
			}

			Version installedVersion = typeof(Program).Assembly.GetName().Version;
			Logger.Info(CultureInfo.InvariantCulture, "{0}: Installed version is {1}, configured version is {2}.", nameof(Update), installedVersion, newVersion);
			if (newVersion <= installedVersion)
			{
				return ExitCode.Success;
			}

			// Check-only mode stops before anything is downloaded.
			if (parameters.CheckOnly)
			{
				return ExitCode.UpdateAvailable;
			}

			if (!Download(newVersion, downloadUrl))
			{
				return ExitCode.UpdateFileDownloadFailed;
			}

			// The path is computed again from the version, so it must match the path that GetAsync
			// wrote for the same version.
			return StartInstaller(InstallerDownloader.GetInstallerPath(newVersion), parameters);
		}

		/// <summary>
		/// Shows the loading window while the installer downloads. Kept apart, so that only this
		/// step needs WPF.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool Download([NotNull] Version newVersion, [NotNull] string downloadUrl)
		{
			var application = new Application();
			var view = new LoadingView();
			var result = false;
			// Application.Run blocks until the window closes, and the handler assigns the result
			// before calling Close, so the return below sees the download's outcome.
			view.Loaded += async (sender, eventArgs) =>
			{
				result = await InstallerDownloader.GetAsync(newVersion, downloadUrl);
				view.Close();
			};
			application.Run(view);
			return result;
		}

		/// <summary>
		/// This method is internal so that tests can call it directly with a local installer.
		/// </summary>
		internal static int StartInstaller([NotNull] string installerPath, [NotNull] UpdaterParameters parameters)
		{
			Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(StartInstaller), installerPath);

			string thumbprint;
			try
			{
				using (var sha256 = SHA256.Create())
				{
					// An unsigned file makes CreateFromSignedFile throw CryptographicException.
					// The thumbprint is the SHA-256 of the raw certificate, written as hex with
					// the dashes removed: bytes 0x01, 0xAB give "01-AB" and then "01AB".
					byte[] certificate = X509Certificate.CreateFromSignedFile(installerPath).GetRawCertData();
					thumbprint = BitConverter.ToString(sha256.ComputeHash(certificate)).Replace("-", string.Empty);
				}
			}
			catch (CryptographicException exception)
			{
				Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Installer '{1}' is not signed.", nameof(StartInstaller), installerPath);
				return ExitCode.UpdaterFailure;
			}

			// An empty thumbprint list trusts nothing, so without --thumbprints no installer is
			// started.
			if (!parameters.Thumbprints.Contains(thumbprint))
			{
				Logger.Error(CultureInfo.InvariantCulture, "{0}: Installer '{1}' is signed by '{2}', which is not trusted.", nameof(StartInstaller), installerPath, thumbprint);
				return ExitCode.UpdaterFailure;
			}

			Logger.Info(CultureInfo.InvariantCulture, "{0}: Starting installer '{1}'.", nameof(StartInstaller), installerPath);
			// Process.Start can return null, hence the null-conditional call below.
			using (Process process = Process.Start(installerPath))
			{
				// Without waiting, the updater returns Success while the installer is still
				// running.
				if (parameters.WaitForExit)
				{
					process?.WaitForExit();
				}
			}

			return ExitCode.Success;
		}
	}
}
