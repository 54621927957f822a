/*
 * Contract for one download: its id, URI, type, progress and settable state, with start, pause,
 * cancel, waiting, offline and state-restore operations.
 */
using System;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Download
{
	public interface IDownloadWorker
	{
		string Id { get; }

		Uri FileUri { get; }

		int ProgressValue { get; }

		bool RequireUserToStart { get; }

		DownloadState State { get; set; }

		DownloadType Type { get; }

		void Start();

		void Cancel();

		void Pause();

		void PauseNoConnection();

		void MarkWaiting();

		void ResumeOldState();
	}
}
