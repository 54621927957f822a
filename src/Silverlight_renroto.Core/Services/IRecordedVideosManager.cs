/*
 * Contract for the store of recorded videos. It holds the list, adds and removes records, and
 * gives image, movie and subtitle paths. Its collaborators are settable properties, so they can be
 * assigned after construction. App awaits LoadRecords as its last startup step.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.IO;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Services
{
	public interface IRecordedVideosManager
	{
		IDownloadService DownloadService { get; set; }

		ILicensesManager LicensesManager { get; set; }

		List<VideoItem> RecordedVideos { get; }

		ISettingsManager SettingsManager { get; set; }

		StorageManager StorageManager { get; set; }

		string ThumbnailSuffix { get; }

		string VideoStoreRoot { get; }

		void AddRecord(VideoItem video);

		void AddRecord(string identifier);

		string GetImageFilePath(VideoItem video);

		string GetMovieFilePath(VideoItem video);

		string GetSubtitlePath(Subtitle subtitle, string videoId);

		Task<VideoItem> GetVideoById(string id);

		bool IsRecorded(VideoItem video);

		Task LoadRecords();

		void RemoveRecord(VideoItem video);

		void SaveVideo(VideoItem video);
	}
}
