/*
 * Tests InstallerDownloader's installer path and its download. xUnit builds a new instance for
 * each test and disposes it afterwards, so deleting Quirks.xml in Dispose stops a path override
 * from reaching later tests.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Velbelor.Windows.Updater.Tests
{
	public sealed class InstallerDownloaderTests : IDisposable
	{
		private static readonly Version Version = new Version(1, 2, 3);

		private static readonly string QuirksPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quirks.xml");

		public void Dispose() => File.Delete(QuirksPath);

		[Fact]
		public void GetInstallerPathIsInUpdatesFolderUnlessQuirked()
		{
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			// Version 1.2.3 gives its components joined without dots, "123", in the file name.
			Assert.Equal(Path.Combine(folder, "Velbelor", "Updates", "VelbelorForWindows123.exe"), InstallerDownloader.GetInstallerPath(Version));

			string quirked = Path.Combine(Path.GetTempPath(), "Quirked.exe");
			// Quirks reads the file on each call, so writing it here takes effect for the next
			// call.
			QuirkInstallerPath(quirked);
			Assert.Equal(quirked, InstallerDownloader.GetInstallerPath(Version));
		}

		[Fact]
		public async Task GetAsyncDownloadsOnceAndReportsFailures()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			string source = Path.Combine(folder, "Source.exe");
			string missing = new Uri(Path.Combine(folder, "Missing.exe")).AbsoluteUri;
			string installer = Path.Combine(folder, "Installer.exe");
			File.WriteAllText(source, "installer");
			QuirkInstallerPath(installer);

			Assert.True(await InstallerDownloader.GetAsync(Version, new Uri(source).AbsoluteUri));
			Assert.Equal("installer", File.ReadAllText(installer));
			// The installer already exists, so even a missing source reports true: nothing is
			// downloaded again.
			Assert.True(await InstallerDownloader.GetAsync(Version, missing));

			File.Delete(installer);
			// Once the file is gone, the missing source has to be fetched, and the failure reports
			// false.
			Assert.False(await InstallerDownloader.GetAsync(Version, missing));
			// The named event starts signalled and resets automatically. WaitOne(0) succeeding
			// afterwards shows that the failed call left it set.
			using (var handle = new EventWaitHandle(true, EventResetMode.AutoReset, "Velbelor.Windows.Logic.Updater.SingleEventHandler"))
			{
				Assert.False(await InstallerDownloader.GetAsync(Version, "not a url"));
				Assert.True(handle.WaitOne(0));
			}
		}

		private static void QuirkInstallerPath(string installerPath)
		{
			File.WriteAllText(QuirksPath, $"<Quirks><InstallerDownloader InstallerPath=\"{installerPath}\" /></Quirks>");
		}
	}
}
