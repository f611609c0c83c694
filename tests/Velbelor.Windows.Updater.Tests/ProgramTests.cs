/*
 * Tests Program.Main and StartInstaller from end to end. A local HttpListener on port 18080
 * answers one request with an update description. A named mutex held on the test thread makes Main
 * see a running updater. Copies of signed and unsigned sample installers check that only a trusted
 * signature leads to a start.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Velbelor.Windows.Updater.Tests
{
	public sealed class ProgramTests
	{
		// SHA-256 of the self-signed certificate that signs Data/SignedInstaller.exe, a program that
		// leaves the file "<its path>.ran" when run. Data/UnsignedInstaller.exe is the same program
		// unsigned.
		private const string Thumbprint = "010535275caea3521ecb5a1094551cfb71a74bef1ff754ffdfa9163560aa7eb1";

		[Fact]
		public void CheckOnlyReportsWhetherConfiguredVersionIsNewer()
		{
			Version installed = typeof(Program).Assembly.GetName().Version;
			Assert.Equal(ExitCode.UpdateAvailable, MainServing(new Version(installed.Major + 1, 0).ToString()));
			Assert.Equal(ExitCode.Success, MainServing(installed.ToString()));
		}

		[Fact]
		public void UnreachableConfigurationFails()
		{
			// No listener is open here, so reading the configuration fails.
			Assert.Equal(ExitCode.UpdateConfigurationDownloadFailed, Program.Main(new[] { "--check-only" }));
		}

		[Fact]
		public void OnlyOneUpdaterRuns()
		{
			using (var mutex = new Mutex(true, "Velbelor.Windows.Updater.SingleInstance"))
			{
				var exitCode = 0;
				// Main runs on a second thread because a mutex can be re-entered by its owner: a
				// wait on the test thread would succeed.
				var otherUpdater = new Thread(() => exitCode = Program.Main(new[] { "--check-only" }));
				otherUpdater.Start();
				otherUpdater.Join();
				Assert.Equal(ExitCode.UpdaterIsRunning, exitCode);
				mutex.ReleaseMutex();
			}
		}

		[Theory]
		[InlineData("SignedInstaller.exe", Thumbprint, ExitCode.Success)]
		[InlineData("SignedInstaller.exe", "", ExitCode.UpdaterFailure)]
		[InlineData("UnsignedInstaller.exe", Thumbprint, ExitCode.UpdaterFailure)]
		public void StartInstallerStartsOnlyTrustedInstallers(string file, string thumbprint, int exitCode)
		{
			// A unique copy means no ".ran" file from an earlier run can exist beside it.
			string installer = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", file), installer);
			// --wait-for-exit makes StartInstaller return only after the installer has finished,
			// so its ".ran" file already exists for the assertion.
			var parameters = UpdaterParameters.Parse(new[] { "--wait-for-exit", "--thumbprints", thumbprint });

			Assert.Equal(exitCode, Program.StartInstaller(installer, parameters));
			Assert.Equal(exitCode == ExitCode.Success, File.Exists(installer + ".ran"));
		}

		private static int MainServing(string version)
		{
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add("http://localhost:18080/");
				listener.Start();
				Task.Run(async () =>
				{
					// Only one request is answered, which is enough for a single check-only run;
					// disposing the listener afterwards frees the port for the next call.
					HttpListenerContext context = await listener.GetContextAsync();
					byte[] update = Encoding.UTF8.GetBytes($"<Update Version=\"{version}\" Url=\"http://localhost:18080/Installer.exe\" />");
					context.Response.OutputStream.Write(update, 0, update.Length);
					context.Response.Close();
				});
				return Program.Main(new[] { "--check-only" });
			}
		}
	}
}
