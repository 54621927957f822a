/*
 * Contract for a download service that adds, starts, pauses, resumes and cancels downloads, and
 * reports their state, progress and counts. Each download is addressed by an id together with its
 * URI. AddDownload can hold a download until the user starts it and takes a quality value, which
 * defaults to 0.
 */
using System;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Download
{
	public interface IDownloadService
	{
		bool IsDownloading { get; }

		bool IsNetWorkAvailable { get; set; }

		void AddDownload(string id, Uri downloadUri, string filePath, DownloadType type, bool requireUserToStart = false, long videoQuality = 0);

		void CancelDownload(string id, Uri downloadUri);

		int GetActiveDownloadsProgress();

		int GetActiveVideoDownloadsCount();

		int GetDownloadProgress(string id, Uri uri);

		int GetDownloadsCount();

		DownloadState GetDownloadState(string id, Uri uri);

		void PauseDownload(string id, Uri downloadUri);

		void ReleaseDownloads();

		void ResumeDownload(string id, Uri downloadUri);

		void StartDownload(string id, Uri downloadUri);
	}
}
