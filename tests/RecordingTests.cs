using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class RecordingTests
	{
		private readonly AppFixture app;
		/// <summary>
		/// Resolved when xunit builds the class, which happens after the collection fixture has
		/// started the App.
		/// </summary>
		private readonly IRecordedVideosManager records = IoC.Get<IRecordedVideosManager>();
		private readonly IDownloadService downloads = IoC.Get<IDownloadService>();

		public RecordingTests(AppFixture app)
		{
			this.app = app;
		}

		/// <summary>
		/// The catalog call runs off the UI thread and only AddRecord runs on it. The returned
		/// instance is the one the manager tracks, so its State can be polled.
		/// </summary>
		public static async Task<VideoItem> Record(string id)
		{
			var video = await IoC.Get<IVideoWebService>().GetVideoFromCatalogAsync(id);
			await AppFixture.OnUi(() => IoC.Get<IRecordedVideosManager>().AddRecord(video));
			return video;
		}

		public static Task Remove(VideoItem video)
		{
			return AppFixture.OnUi(() => IoC.Get<IRecordedVideosManager>().RemoveRecord(video));
		}

		// Read on the UI thread, where the app writes it, so that a read never makes a write fail.
		private VideoItem Saved(VideoItem video)
		{
			return AppFixture.OnUi(() =>
			{
				using (var file = File.OpenRead(Path.Combine(records.VideoStoreRoot, video.Id, "video.data")))
					return Task.FromResult((VideoItem)new DataContractJsonSerializer(typeof(VideoItem)).ReadObject(file));
			}).Result;
		}

		/// <summary>
		/// A .lock beside the file means a download is still writing it. Only a file without one,
		/// matching the server's bytes, counts.
		/// </summary>
		private bool Holds(string path, string served)
		{
			return File.Exists(path) && !File.Exists(path + ".lock") && File.ReadAllBytes(path).SequenceEqual(app.Download(served));
		}

		[Fact]
		public async Task RecordingAVideoDownloadsMoviePosterAndSubtitlesAndEndsDone()
		{
			var video = await Record("v1");
			Assert.True(video.IsReadyToPlay);
			Assert.Contains(video, records.RecordedVideos);
			// Both the in-memory and the saved state are awaited, since the save can lag behind
			// the state change.
			await AppFixture.Until(() => video.State == DownloadState.Done && Saved(video).State == DownloadState.Done);

			Assert.True(Holds(records.GetMovieFilePath(video), "media/v1/movie.mp4"));
			Assert.Equal(Path.Combine(records.VideoStoreRoot, "v1", "thumbnail.jpg"), records.GetImageFilePath(video));
			// The poster and subtitles can finish after the movie, so they are polled rather than
			// asserted.
			await AppFixture.Until(() => Holds(records.GetImageFilePath(video), "media/v1/poster.jpg")
				&& Holds(records.GetSubtitlePath(video.Versions[0].Subtitles[0], "v1"), "media/v1/en.srt")
				&& Holds(records.GetSubtitlePath(video.Versions[0].Subtitles[1], "v1"), "media/v1/fr.srt"));
			Assert.NotNull(Saved(video).DateDownloaded);
			Assert.Equal(100, video.ProgressValue);
			// The start message is already there when Record returns; the finish message is not,
			// so it is polled.
			Assert.Contains("Download of \"Blue Mountains\" started.", app.AppOutput);
			await AppFixture.Until(() => app.AppOutput.Contains("Download of \"Blue Mountains\" finished."));

			// Adding the same video again must give a message and no second entry.
			await AppFixture.OnUi(() => records.AddRecord(video));
			Assert.Contains("\"Blue Mountains\" is already recorded.", app.AppOutput);
			Assert.Single(records.RecordedVideos, v => v.Id == "v1");

			await Remove(video);

			Assert.False(Directory.Exists(Path.Combine(records.VideoStoreRoot, "v1")));
			Assert.DoesNotContain(video, records.RecordedVideos);
			Assert.False(video.IsReadyToPlay);
		}

		[Fact]
		public async Task AVideoWithoutStreamingAddressIsRefusedAndAMissingFileEndsInTheErrorPopup()
		{
			// v6 has no streaming address. Record still returns it, but the manager must refuse
			// it.
			await Record("v6");
			Assert.Contains("\"Coming Soon\" cannot be downloaded.", app.AppOutput);
			Assert.DoesNotContain(records.RecordedVideos, v => v.Id == "v6");

			Assert.True(await AccountTests.SignIn());
			await AppFixture.OnUi(() => records.AddRecord("v5"));

			// The popup's title and text appear in the output joined by a newline.
			await AppFixture.Until(() => app.AppOutput.Contains("Download failed\n\"Lost Reel\" could not be downloaded and was removed from your records."));
			await AppFixture.Until(() => !records.RecordedVideos.Any(v => v.Id == "v5") && !Directory.Exists(Path.Combine(records.VideoStoreRoot, "v5")));
		}

		[Fact]
		public async Task APausedDownloadResumesFromTheBytesOnDiskAndACancelledOneLeavesNothing()
		{
			var video = await Record("v2");
			var uri = video.Versions[0].StreamingUri;
			var movie = records.GetMovieFilePath(video);
			// Waiting past 10% makes the pause land mid-file.
			await AppFixture.Until(() => downloads.GetDownloadProgress("v2", uri) > 10);
			Assert.True(downloads.IsDownloading);
			Assert.Equal(1, downloads.GetActiveVideoDownloadsCount());

			await AppFixture.OnUi(() => downloads.PauseDownload("v2", uri));

			Assert.Equal(DownloadState.Paused, downloads.GetDownloadState("v2", uri));
			// Two sizes half a second apart show nothing is written after the pause.
			await Task.Delay(500);
			var partial = new FileInfo(movie).Length;
			await Task.Delay(500);
			Assert.Equal(partial, new FileInfo(movie).Length);
			Assert.InRange(partial, 1, 15999999);
			Assert.Equal(0, downloads.GetActiveVideoDownloadsCount());
			await AppFixture.Until(() => video.State == DownloadState.Paused);

			await AppFixture.OnUi(() => downloads.ResumeDownload("v2", uri));

			await AppFixture.Until(() => video.State == DownloadState.Done);
			// Byte equality catches a resume that restarted or appended from the wrong offset.
			Assert.True(Holds(movie, "media/v2/movie.mp4"));
			Assert.Equal(100, downloads.GetDownloadProgress("v2", uri));
			await Remove(video);

			// A plain file download outside the store, under its own id, for the cancel case.
			var path = Path.Combine(app.Home, "cancelled", "movie.mp4");
			await AppFixture.OnUi(() => downloads.AddDownload("cancelled", uri, path, DownloadType.FileDownload));
			await AppFixture.Until(() => downloads.GetDownloadProgress("cancelled", uri) > 5);
			var count = downloads.GetDownloadsCount();

			await AppFixture.OnUi(() => downloads.CancelDownload("cancelled", uri));

			Assert.Equal(count - 1, downloads.GetDownloadsCount());
			// Cancelling must delete both the partial file and its .lock.
			await AppFixture.Until(() => !File.Exists(path) && !File.Exists(path + ".lock"));
		}

		[Fact]
		public async Task ATargetAddedToAFileBeingOrAlreadyDownloadedGetsAnExactCopy()
		{
			var uri = new Uri(app.ServerUri + "media/v1/movie.mp4");
			var first = Path.Combine(app.Home, "copies", "first.mp4");
			var second = Path.Combine(app.Home, "copies", "second.mp4");
			await AppFixture.OnUi(() => downloads.AddDownload("first", uri, first, DownloadType.FileDownload));
			await AppFixture.Until(() => downloads.GetDownloadProgress("first", uri) > 5);
			// The second target is pre-filled with 5,000,000 zero bytes. Joining the running
			// download must overwrite it into an exact copy, not append to it or keep a tail.
			File.WriteAllBytes(second, new byte[5000000]);

			await AppFixture.OnUi(() => downloads.AddDownload("second", uri, second, DownloadType.FileDownload));

			await AppFixture.Until(() => File.ReadAllBytes(second).SequenceEqual(app.Download("media/v1/movie.mp4")));

			var third = Path.Combine(app.Home, "copies", "third.mp4");
			// This target is added while or after the first download finishes, and must still get
			// the whole file.
			await AppFixture.OnUi(() => downloads.AddDownload("third", uri, third, DownloadType.FileDownload));

			await AppFixture.Until(() => File.Exists(third) && File.ReadAllBytes(third).SequenceEqual(app.Download("media/v1/movie.mp4")));
			// Cancelled so no download is left running for later tests.
			await AppFixture.OnUi(() => downloads.CancelDownload("first", uri));
		}

		[Fact]
		public async Task StartingAPausedDownloadLeavesTheOtherOneWaitingAndRecorded()
		{
			// v2 is recorded first so it is already queued when v1 is started by hand.
			var other = await Record("v2");
			var video = await Record("v1");
			var uri = video.Versions[0].StreamingUri;
			await AppFixture.Until(() => downloads.GetDownloadProgress("v1", uri) > 5);
			await AppFixture.OnUi(() => downloads.PauseDownload("v1", uri));

			await AppFixture.OnUi(() => downloads.StartDownload("v1", uri));

			await AppFixture.Until(() => video.State == DownloadState.Done);
			// Starting v1 directly must leave v2 waiting, in memory and on disk, not failed or
			// dropped.
			Assert.Equal(DownloadState.Waiting, downloads.GetDownloadState("v2", other.Versions[0].StreamingUri));
			Assert.Equal(DownloadState.Waiting, Saved(other).State);
			Assert.Contains(other, records.RecordedVideos);
			Assert.DoesNotContain("\"Night Train\" could not be downloaded", app.AppOutput);

			// Reloading the records is what starts the waiting one here.
			await AppFixture.OnUi(() => records.LoadRecords());

			await AppFixture.Until(() => records.RecordedVideos.All(v => v.State == DownloadState.Done));
			Assert.True(Holds(records.GetMovieFilePath(other), "media/v2/movie.mp4"));
			await Remove(records.RecordedVideos.First(v => v.Id == "v1"));
			await Remove(records.RecordedVideos.First(v => v.Id == "v2"));
		}

		[Fact]
		public async Task RecordingAVideoAgainAfterRemovingItBringsItsSubtitlesBack()
		{
			var video = await Record("v1");
			// The subtitle path is the same for both recordings. The second must recreate the
			// folder the removal deleted, or a DirectoryNotFoundException reaches the error
			// output.
			var subtitle = records.GetSubtitlePath(video.Versions[0].Subtitles[0], "v1");
			await AppFixture.Until(() => video.State == DownloadState.Done && Holds(subtitle, "media/v1/en.srt"));
			await Remove(video);

			video = await Record("v1");

			await AppFixture.Until(() => video.State == DownloadState.Done && Holds(subtitle, "media/v1/en.srt"));
			Assert.DoesNotContain("DirectoryNotFoundException", app.AppError);
			await Remove(video);
		}

		[Fact]
		public async Task AnUnreadableVideoDataIsSkippedAtReload()
		{
			var video = await Record("v1");
			await AppFixture.Until(() => video.State == DownloadState.Done && Saved(video).State == DownloadState.Done);
			Directory.CreateDirectory(Path.Combine(records.VideoStoreRoot, "broken"));
			// An empty video.data cannot be parsed; reloading must skip it and keep v1.
			File.WriteAllText(Path.Combine(records.VideoStoreRoot, "broken", "video.data"), "");

			await AppFixture.OnUi(() => records.LoadRecords());

			Assert.Equal("v1", records.RecordedVideos.Single().Id);
			Directory.Delete(Path.Combine(records.VideoStoreRoot, "broken"), true);
			await Remove(records.RecordedVideos.Single());
		}

		[Fact]
		public async Task LostNetworkPausesEveryDownloadAndItsReturnResumesThem()
		{
			var video = await Record("v2");
			var uri = video.Versions[0].StreamingUri;
			await AppFixture.Until(() => downloads.GetDownloadProgress("v2", uri) > 5);

			// Polled with Until instead of PointNcsiAt, since only the lost access matters here.
			Environment.SetEnvironmentVariable("VIDEOSHOP_NCSI_URL", "http://127.0.0.1:1/ncsi.txt");
			await AppFixture.Until(() => !IoC.Get<INetworkConnectivity>().HasInternetAccess);

			// Lost network gives PausedNoConnection, not Paused, so its return can resume the
			// download on its own.
			Assert.Equal(DownloadState.PausedNoConnection, downloads.GetDownloadState("v2", uri));
			await AppFixture.Until(() => video.State == DownloadState.PausedNoConnection);
			Assert.True(await NetworkConnectivityTests.PointNcsiAt(app.ServerUri + "ncsi.txt"));
			await AppFixture.Until(() => video.State == DownloadState.Done);
			Assert.True(Holds(records.GetMovieFilePath(video), "media/v2/movie.mp4"));
			await Remove(video);
		}

		[Fact]
		public async Task ANewStoreRootReleasesTheDownloadsAndReloadingResumesUnfinishedRecords()
		{
			var settings = IoC.Get<ISettingsManager>();
			var root = settings.VideoStoreRoot;
			var video = await Record("v2");
			var uri = video.Versions[0].StreamingUri;
			await AppFixture.Until(() => downloads.GetDownloadProgress("v2", uri) > 10);
			await AppFixture.OnUi(() => downloads.PauseDownload("v2", uri));
			await AppFixture.Until(() => Saved(video).State == DownloadState.Paused);

			// Moving the store root must empty the list and release every download.
			await AppFixture.OnUi(() => settings.VideoStoreRoot = Path.Combine(app.Home, "other store"));

			// The list can be null while the new root is being read.
			await AppFixture.Until(() => records.RecordedVideos != null && !records.RecordedVideos.Any());
			Assert.Equal(0, downloads.GetDownloadsCount());

			// Back on the old root, the paused record is reloaded and must finish from what is on
			// disk.
			await AppFixture.OnUi(() => settings.VideoStoreRoot = root);

			await AppFixture.Until(() => records.RecordedVideos?.SingleOrDefault()?.State == DownloadState.Done);
			Assert.True(Holds(records.GetMovieFilePath(video), "media/v2/movie.mp4"));
			await Remove(records.RecordedVideos.Single());
		}
	}
}
