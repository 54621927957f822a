/*
 * Integration tests that drive recording, fragment download, DRM licence handling and record
 * reloading through services resolved from the IoC container. Results are checked on disk, in the
 * app's error and console output and in the test server's log. Asynchronous state is awaited with
 * AppFixture.Until rather than fixed delays. The offline test moves the connectivity probe away
 * and restores it in a finally block so that later tests in the shared collection see a working
 * network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	/// <summary>
	/// The "App" collection makes xUnit run these tests one at a time alongside the other classes
	/// that share AppFixture, because they all use the same store folder and server.
	/// </summary>
	[Collection("App")]
	public class SmoothStreamingTests
	{
		/// <summary>
		/// Key id the tests expect on the protected video v4; also used to seed a record and to
		/// query licences.
		/// </summary>
		private static readonly Guid Kid = new Guid("6f0a6b63-2d5c-4f1e-9d1b-8e2a7c9b1f35");
		private readonly AppFixture app;
		/// <summary>
		/// Resolved once per test instance; the checks assume this is the app's shared manager, so
		/// the paths it returns are the ones the app writes to.
		/// </summary>
		private readonly IRecordedVideosManager records = IoC.Get<IRecordedVideosManager>();

		public SmoothStreamingTests(AppFixture app)
		{
			this.app = app;
		}

		[Fact]
		public async Task RecordingASmoothStreamingVideoFillsItsFolderWithTheFragments()
		{
			var video = await RecordingTests.Record("v3");
			var folder = records.GetMovieFilePath(video);
			// For a smooth streaming item the movie path is the .ism folder inside a per-video
			// directory.
			Assert.Equal(Path.Combine(records.VideoStoreRoot, "v3", "v3.ism"), folder);

			await AppFixture.Until(() => video.State == DownloadState.Done);

			for (var i = 0; i < 6; i++)
			{
				// Time stamps are in 100 ns units, so each step is 2 s: i = 5 gives "100000000",
				// which is also the file name under type/bitrate.
				var time = (i * 20000000L).ToString();
				Assert.Equal(app.Download("media/v3.ism/QualityLevels(800000)/Fragments(video=" + time + ")"), File.ReadAllBytes(Path.Combine(folder, "video", "800000", time)));
				Assert.Equal(app.Download("media/v3.ism/QualityLevels(64000)/Fragments(audio=" + time + ")"), File.ReadAllBytes(Path.Combine(folder, "audio", "64000", time)));
			}
			// Only the 800000 video level is recorded; the 300000 level must not be downloaded.
			Assert.False(Directory.Exists(Path.Combine(folder, "video", "300000")));
			Assert.Equal(100, video.ProgressValue);

			await RecordingTests.Remove(video);
			// Removing a record deletes its whole per-video directory, not just the .ism folder.
			Assert.False(Directory.Exists(Path.Combine(records.VideoStoreRoot, "v3")));
		}

		[Fact]
		public async Task AVideoRecordedWithoutNetworkIsDownloadedOnceItReturns()
		{
			// Error output length before the test, so the final check only sees errors written
			// during it.
			var errors = app.AppError.Length;
			// Port 1 refuses the probe, so the check reports no internet and the recording pauses.
			Assert.False(await NetworkConnectivityTests.PointNcsiAt("http://127.0.0.1:1/ncsi.txt"));
			VideoItem video;
			try
			{
				video = await RecordingTests.Record("v3");
				await AppFixture.Until(() => video.State == DownloadState.PausedNoConnection);
			}
			finally
			{
				// Restored in finally so the network works for later tests even if the wait above
				// times out; a true result is what lets the paused download resume.
				Assert.True(await NetworkConnectivityTests.PointNcsiAt(app.ServerUri + "ncsi.txt"));
			}

			// Waiting until the image's ".lock" sibling is gone makes sure the thumbnail write has
			// finished before the record is removed.
			await AppFixture.Until(() => video.State == DownloadState.Done && File.Exists(records.GetImageFilePath(video)) && !File.Exists(records.GetImageFilePath(video) + ".lock"));
			Assert.Equal("", app.AppError.Substring(errors));
			await RecordingTests.Remove(video);
		}

		[Fact]
		public async Task AProtectedVideoWithoutLicenceEndsInTheLicencePopupAndIsRemoved()
		{
			// Signing in first lets the token request carry the account.
			Assert.True(await AccountTests.SignIn());
			var errors = app.AppError.Length;

			var video = await RecordingTests.Record("v4");

			// The app prints the licence popup's title and message separated by a newline.
			await AppFixture.Until(() => app.AppOutput.Contains("No licence for this video\nThe licence of this video could not be obtained, so it was removed from your records."));
			Assert.Equal(Kid, video.KID);
			await AppFixture.Until(() => app.ServerOutput.Contains("token streaming v4 anna@videoshop.example"));
			// Removal of the record and its folder happens asynchronously, hence a wait instead of
			// an assert.
			await AppFixture.Until(() => !records.RecordedVideos.Contains(video) && !Directory.Exists(Path.Combine(records.VideoStoreRoot, "v4")));
			Assert.Equal("", app.AppError.Substring(errors));
		}

		[Fact]
		public async Task ReloadingRemovesARecordWithAKidAndNoValidLicence()
		{
			var video = await IoC.Get<IVideoWebService>().GetVideoFromCatalogAsync("v4");
			video.KID = Kid;
			video.State = DownloadState.Done;
			// Saves a finished v4 record with a KID but no licence ever acquired; it lands in
			// video.data.
			records.SaveVideo(video);
			Assert.True(File.Exists(Path.Combine(records.VideoStoreRoot, "v4", "video.data")));

			// LoadRecords runs on the UI thread; it is expected to drop the record and delete its
			// folder because no valid licence exists for its KID.
			await AppFixture.OnUi(() => records.LoadRecords());

			Assert.DoesNotContain(records.RecordedVideos, v => v.Id == "v4");
			Assert.False(Directory.Exists(Path.Combine(records.VideoStoreRoot, "v4")));
		}

		[Fact]
		public async Task CheckingLicencesKeepsThemAndTellsEachCheck()
		{
			var licenses = IoC.Get<ILicensesManager>();
			// Collects the KeyId of each LicenseStateChangedMessage in arrival order.
			var checkedIds = new List<Guid>();
			var other = Guid.NewGuid();
			IoC.Get<IMessenger>().Register<LicenseStateChangedMessage>(this, m => checkedIds.Add(m.KeyId));
			try
			{
				// An unknown key has no entry at all, so the result is null rather than empty.
				Assert.Null(licenses.GetLicenses(other));

				// Checking Kid finds no licence but leaves an empty entry for it, which the next
				// line sees.
				Assert.Empty(await licenses.CheckLicense(Kid));
				Assert.Empty(licenses.GetLicenses(Kid));
				licenses.LoadLicenses(new[] { Kid, other });

				// Three messages are expected: one from CheckLicense(Kid), then one for each key
				// passed to LoadLicenses, in that order.
				await AppFixture.Until(() => checkedIds.Count == 3);
				Assert.Equal(new[] { Kid, Kid, other }, checkedIds);
				Assert.Empty(licenses.GetLicenses(other));
			}
			finally
			{
				// Unregistered in finally so the handler and its local list do not outlive the
				// test.
				IoC.Get<IMessenger>().Unregister(this);
			}
		}
	}
}
