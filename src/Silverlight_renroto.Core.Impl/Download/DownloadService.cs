/*
 * Keeps an ordered list of download workers and routes start, pause, resume, cancel and progress
 * queries to them, each found by its id and URI. Network state is read once at construction and
 * then refreshed from connectivity messages. A change of that flag either pauses every worker for
 * lack of connection or lets each resume its old state. Workers that report Stopped through the
 * messenger are dropped from the list, so later queries for them answer Stopped and zero progress.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using NExtensions.Messaging;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Download;

namespace Silverlight_renroto.Core.Impl.Download
{
    public class DownloadService : IDownloadService
    {
        /// <summary>
        /// Set directly in the constructor, so the first value pauses or resumes nothing; later
        /// writes go through the property.
        /// </summary>
        private bool isNetWorkAvailable;

        public DownloadService()
        {
            DownloadWorkers = new List<IDownloadWorker>();

            isNetWorkAvailable = IoC.Get<INetworkConnectivity>().HasInternetAccess;

            // The connectivity message's content is ignored; the current state is read again from
            // the connectivity service.
            IoC.Get<IMessenger>().Register<InternetConnectivityChanged>(this, mess => { OnInternetConnectivityChanged(); });
            IoC.Get<IMessenger>().Register<DownloadStateChangedMessage>(this, HandleDownloadChanged);
        }

        public bool IsDownloading
        {
            // True if any worker of any type is Active; an empty list gives false.
            get { return DownloadWorkers.Any(e => e.State == DownloadState.Active); }
        }

        public bool IsNetWorkAvailable
        {
            get { return isNetWorkAvailable; }
            set
            {
                // Only a real change acts, so repeated connectivity messages with the same value
                // do not pause or resume workers again.
                if (isNetWorkAvailable != value)
                {
                    isNetWorkAvailable = value;
                    SetDownloadStates();
                }
            }
        }

        /// <summary>
        /// Order matters: StartDownload moves the started worker to the front, and every lookup
        /// takes the first match.
        /// </summary>
        internal IList<IDownloadWorker> DownloadWorkers { get; private set; }

        public void AddDownload(string id,Uri downloadUri, string filePath, DownloadType type, bool requireUserToStart = false, long videoQuality = 0)
        {
            if (downloadUri == null)
            {
                return;
            }

            IDownloadWorker? worker = null;

            // Non-smooth downloads are matched by URI alone, among DownloadWorker instances only;
            // the id is ignored, so a repeat request for a URI adds its file path to the existing
            // worker instead of creating another.
            if (type != DownloadType.SmoothDownload)
            {
                var existWorker = DownloadWorkers.OfType<DownloadWorker>().FirstOrDefault(e => e.FileUri == downloadUri);
                if (existWorker != null)
                {
                    existWorker.AddTargetFilePath(filePath);
                    // A matched worker that is not Active is restarted, whatever its current
                    // state.
                    if (existWorker.State != DownloadState.Active)
                    {
                        existWorker.Start();
                    }
                    return;
                }

                // The last argument is true only for Track downloads.
                worker = new DownloadWorker(id, downloadUri, filePath, requireUserToStart, type, type == DownloadType.Track);
                DownloadWorkers.Add(worker);

                // Only Video workers start at once; other non-smooth types stay in the list until
                // StartDownload or ResumeDownload starts them.
                if (type == DownloadType.Video)
                {
                    worker.Start();
                    return;
                }
            }
            else
            {
                // Smooth downloads get a new worker on every call, even for a URI already in the
                // list, and start at once.
                worker = new SmoothDownloadWorker(id, downloadUri, filePath, requireUserToStart, videoQuality, type);
                DownloadWorkers.Add(worker);
                worker.Start();
            }
        }

        public void CancelDownload(string id,Uri downloadUri)
        {
            // Cancelling an id and URI pair that is not in the list does nothing.
            var downloadWorker = DownloadWorkers.FirstOrDefault(e => e.FileUri == downloadUri && e.Id==id);
            if (downloadWorker == null)
            {
                return;
            }

            downloadWorker.Cancel();
            DownloadWorkers.Remove(downloadWorker);
        }

        public int GetActiveDownloadsProgress()
        {
            // Only Video and Smooth workers count. Example: active workers at 40 and 75 average
            // 57.5, which the int cast truncates to 57; with none active, 0 is returned instead of
            // calling Average on an empty sequence, which would throw.
            var activeWorkers = DownloadWorkers.Where(e => (e.Type == DownloadType.SmoothDownload || e.Type == DownloadType.Video) && e.State == DownloadState.Active);
            if (activeWorkers.Any())
            {
                return (int) activeWorkers.Average(e => e.ProgressValue);
            }

            return 0;
        }

        public int GetActiveVideoDownloadsCount()
		{
			return DownloadWorkers.Where(e => (e.Type == DownloadType.SmoothDownload || e.Type == DownloadType.Video) && e.State == DownloadState.Active).Count();
		}

        public int GetDownloadProgress(string id,Uri uri)
        {
            var worker = DownloadWorkers.FirstOrDefault(e => e.FileUri == uri && e.Id==id);
            if (worker == null)
                return 0;
            return worker.ProgressValue;
        }

        public int GetDownloadsCount()
        {
            return DownloadWorkers.Count;
        }

        public DownloadState GetDownloadState(string id, Uri uri)
        {
            var worker = DownloadWorkers.FirstOrDefault(e => e.FileUri == uri && e.Id==id);

            // A missing worker reads as Stopped, in line with HandleDownloadChanged removing
            // workers once they report Stopped.
            if (worker == null)
                return DownloadState.Stopped;

            return worker.State;
        }

        public void PauseDownload(string id,Uri downloadUri)
        {
            var downloadWorker = DownloadWorkers.FirstOrDefault(e => e.FileUri == downloadUri && e.Id==id);
            if (downloadWorker == null)
                return;

            downloadWorker.Pause();
        }

        public void ReleaseDownloads()
        {
			if (DownloadWorkers == null)
			{
				return;
			}

            // Workers are paused, not cancelled, and the list is then replaced, so the service
            // stops tracking them.
            for (int i = 0; i < DownloadWorkers.Count; i++)
            {
                DownloadWorkers[i].Pause();
            }
            DownloadWorkers = new List<IDownloadWorker>();
        }

        public void ResumeDownload(string id,Uri downloadUri)
        {
            var downloadWorker = DownloadWorkers.FirstOrDefault(e => e.FileUri == downloadUri && e.Id==id);
            if (downloadWorker == null)
                return;

            downloadWorker.Start();
        }

        public void StartDownload(string id,Uri downloadUri)
        {
            var downloadWorker = DownloadWorkers.FirstOrDefault(e => e.FileUri == downloadUri && e.Id==id);
            if (downloadWorker == null)
            {
                return;
            }

            if (downloadWorker.Type == DownloadType.Video || downloadWorker.Type == DownloadType.SmoothDownload)
            {
                // Only the first video or smooth worker in list order that is Active or Paused is
                // marked waiting, so at most one changes per call.
                var activeVideoDownloadWorker = DownloadWorkers.FirstOrDefault(e => (e.Type == DownloadType.Video || e.Type == DownloadType.SmoothDownload) && (e.State == DownloadState.Active || e.State == DownloadState.Paused));
                if (activeVideoDownloadWorker != null)
                {
                    activeVideoDownloadWorker.MarkWaiting();
                }
            }

            // Moving the worker to index 0 makes it the first match for later lookups, including
            // the check above on the next start.
            if (DownloadWorkers.Count > 1)
            {
                DownloadWorkers.Remove(downloadWorker);
                DownloadWorkers.Insert(0, downloadWorker);
            }

            downloadWorker.Start();
        }

        private void HandleDownloadChanged(DownloadStateChangedMessage mess)
        {
            // Messages for any state other than Stopped are ignored here.
            if (mess == null || mess.State != DownloadState.Stopped)
                return;

            var worker = mess.Worker;
            if (worker != null)
            {
                DownloadWorkers.Remove(worker);
            }
        }
        private void OnInternetConnectivityChanged()
        {
            IsNetWorkAvailable = IoC.Get<INetworkConnectivity>().HasInternetAccess;
        }

        private void PauseNoNetwork()
        {
            foreach (var downloadWorker in DownloadWorkers)
            {
				// Workers already in PausedNoConnection are skipped, so the call is made only on a
				// change into that state.
				if (downloadWorker.State != DownloadState.PausedNoConnection)
				{
					downloadWorker.PauseNoConnection();
				}
            }
        }

        private void ResumeDownloads()
        {
            foreach (var downloadWorker in DownloadWorkers)
            {
                // Every worker gets ResumeOldState whatever its present state; what it restores is
                // up to the worker.
                downloadWorker.ResumeOldState();
            }
        }

        private void SetDownloadStates()
        {
            if (!IsNetWorkAvailable)
            {
                PauseNoNetwork();
            }
            else
            {
                ResumeDownloads();
            }
        }
    }
}
