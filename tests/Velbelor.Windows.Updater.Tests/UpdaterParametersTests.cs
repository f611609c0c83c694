/*
 * Tests UpdaterParameters.Parse: how flags are matched, how thumbprint lists are split and
 * filtered, and how a null argument array is rejected.
 */
using System;
using Xunit;

// Tests share Quirks.xml, the update server's port and the updater's mutex.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velbelor.Windows.Updater.Tests
{
	public sealed class UpdaterParametersTests
	{
		private const string Thumbprint = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

		/// <summary>
		/// This is 64 characters, the length of a SHA-256 hex string.
		/// </summary>
		private static readonly string OtherThumbprint = new string('F', 64);

		[Fact]
		public void ParseReadsKeysInAnyCaseAndOrderIgnoringUnknownOnes()
		{
			// "unknown" is skipped, and the repeated check-only flag in other cases is harmless.
			var parameters = UpdaterParameters.Parse(new[] { "--wait-for-exit", "unknown", "--Check-Only", "--CHECK-ONLY" });

			Assert.True(parameters.CheckOnly);
			Assert.True(parameters.WaitForExit);
			Assert.Empty(parameters.Thumbprints);
		}

		[Fact]
		public void ParseKeepsEachValidThumbprintOnce()
		{
			// The first list holds the same thumbprint in two cases plus a too-short "abc", which
			// leaves one entry. The second drops the 65-character value and keeps the 64-character
			// one. A value that looks like a flag is taken as a list, so "--check-only" does not
			// set CheckOnly. A trailing flag with no value is ignored without throwing.
			var parameters = UpdaterParameters.Parse(new[]
			{
				"--thumbprints", Thumbprint + ", " + Thumbprint.ToUpperInvariant() + ";abc",
				"--THUMBPRINTS", OtherThumbprint + "0 " + OtherThumbprint,
				"--thumbprints", "--check-only",
				"--thumbprints",
			});

			Assert.Equal(2, parameters.Thumbprints.Count);
			Assert.Contains(Thumbprint, parameters.Thumbprints);
			Assert.Contains(OtherThumbprint, parameters.Thumbprints);
			Assert.False(parameters.CheckOnly);
		}

		[Fact]
		public void ParseRejectsNull()
		{
			Assert.Equal("args", Assert.Throws<ArgumentNullException>(() => UpdaterParameters.Parse(null)).ParamName);
		}
	}
}
