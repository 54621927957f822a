/*
 * Keeps the list of recorded videos in memory and on disk, with one JSON data file per video
 * folder under the store root, and drives the downloads and PlayReady license requests for those
 * videos. LoadRecords rebuilds the list from disk, removes videos whose licenses fail the check,
 * and requeues unfinished downloads. AddRecord and RemoveRecord change the list, start or cancel
 * the movie, thumbnail and subtitle downloads, and announce the change with a
 * RecordsChangedMessage. A nested listener forwards messenger messages to private handlers, which
 * update the matching video's state, progress or key ID and write it back with SaveVideo. License
 * requests run one at a time through a queue guarded by a busy flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.Messaging;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.IO;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;

using NExtensions.InversionOfControl;


namespace Silverlight_renroto.Core.Impl.Services
{
    public class RecordedVideosManager : IRecordedVideosManager
    {
        /// <summary>
        /// Subscribes to four message types for the owning manager and routes each one through the
        /// base class's HandleMessage to the matching private handler.
        /// </summary>
        private class MessageListener : MessageListenerBase<RecordedVideosManager>
        {
            public MessageListener(RecordedVideosManager target)
                : base(target)
            {
                // The store-change message goes through a named method rather than an inline
                // lambda; either way it ends in a full reload of the records.
                Messenger.Register<VideoStoreChanged>(this,
                                                                                                                    
                                                                                                                  OnVideoStoreChanged);
                Messenger.Register<DownloadStateChangedMessage>(this, (msg) => HandleMessage((o) => o.HandleDownloadStateChangedMessage(msg)));
                Messenger.Register<DownloadProgressChangedMessage>(this, (msg) => HandleMessage((o) => o.HandleProgressChangedMessage(msg)));
                Messenger.Register<PlayReadyHeaderMessage>(this, (msg) => HandleMessage((o) => o.HandlePlayReadyHeader(msg)));
            }
            
            private void OnVideoStoreChanged(VideoStoreChanged msg)
            {
                HandleMessage(o => o.HandleVideoStoreChangedMessage());
            }
        }

        /// <summary>
        /// Name of the JSON file holding one serialized VideoItem inside each video's folder;
        /// LoadRecords treats only folders that contain this file as records.
        /// </summary>
        private const string dataFileName = "video.data";

        /// <summary>
        /// Builds a bracketed character class from the platform's invalid path characters joined
        /// with '|', so any of them, and '|' itself, is matched and replaced.
        /// </summary>
        private static readonly Regex ForbiddenCharsReplaceRegex = new Regex(string.Format("[{0}]", string.Join("|", Path.GetInvalidPathChars())));

        /// <summary>
        /// FIFO of pending license requests, each pairing the PlayReady header message with its
        /// video; DequeueLicenseRequest takes them off one at a time.
        /// </summary>
        private readonly Queue<Tuple<PlayReadyHeaderMessage, VideoItem>> licenseRequestQueue = new Queue<Tuple<PlayReadyHeaderMessage, VideoItem>>();

        private System.Threading.Timer checkQueueTimer;

        private System.Threading.Timer checkRemoteDownloadTimer;

        /// <summary>
        /// True while a license acquisition is in flight. DequeueLicenseRequest sets it and the
        /// completion handler clears it, which keeps requests strictly one after another.
        /// </summary>
        private bool isLicenseRequestBusy;

        /// <summary>
        /// Holds the listener so it stays referenced for as long as the manager exists.
        /// </summary>
        private MessageListener messagelistener;

        /// <summary>
        /// RecordedVideos starts empty and stays empty until LoadRecords runs. The collaborators
        /// are resolved from the IoC container.
        /// </summary>
        public RecordedVideosManager()
        {
            RecordedVideos = new List<VideoItem>();
            
            messagelistener = new MessageListener(this);

            SettingsManager = IoC.Get<ISettingsManager>();
            LicensesManager = IoC.Get<ILicensesManager>();
            DownloadService = IoC.Get<IDownloadService>();
            StorageManager = IoC.Get<StorageManager>();
        }

        public IDownloadService DownloadService { get; set; }

        public ILicensesManager LicensesManager { get; set; }

        public List<VideoItem> RecordedVideos { get; private set; }

        public ISettingsManager SettingsManager { get; set; }

        public StorageManager StorageManager { get; set; }

        /// <summary>
        /// Appended to a video Id to form the thumbnail download key. For example, Id "abc" gives
        /// "abc_thumb". The same key is used when the download is added and when it is cancelled.
        /// </summary>
        public string ThumbnailSuffix 
        { 
            get { return "_thumb"; }
        }

        public string VideoStoreRoot
        {
            get { return SettingsManager.VideoStoreRoot; }
        }

        /// <summary>
        /// Combines the segments into one path. Every segment after the first has the volume
        /// separator replaced by '_', so the root keeps its drive prefix while an Id containing ':'
        /// cannot be read as a drive. Invalid path characters in the combined result then become
        /// '_'. Example: ("C:\Store", "a:b", "x.mp4") gives "C:\Store\a_b\x.mp4".
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "uint")]
        private static string GetNormalizedFilePath(params string[] pathValues)
        {
            return
                ForbiddenCharsReplaceRegex.Replace(
                                                   Path.Combine(
                                                                pathValues.Select(
                                                                                  (s, i) =>
                                                                                          i == 0
                                                                                                  ? s
                                                                                                  : s.Replace(Path.VolumeSeparatorChar, '_')
                                                                                  ).ToArray()), "_");
        }

        /// <summary>
        /// Checks run in a fixed order. A null video returns silently. A video with no streaming
        /// URI shows the "unavailable" message. A video whose Id is already in the list shows the
        /// "already downloaded" message. Only after these checks does anything get queued, stored
        /// or announced.
        /// </summary>
        public void AddRecord(VideoItem video)
        {
            if (video == null)
            {
                return;
            }

            // Picks the first version that has a StreamingUri. GetMovieFilePath, AddDownload and
            // RemoveRecord pick the same version, so they all agree on which file belongs to the
            // video.
            var url = video?.Versions?.FirstOrDefault(v => v.StreamingUri != null)?.StreamingUri;

            if (url == null)
            {
                MessageBox.Show(string.Format(TextResources.Instance["download_error_unavailable"], video.Title));

                return;
            }

            if (RecordedVideos.Any(e => e.Id == video.Id))
            {
                MessageBox.Show(string.Format(TextResources.Instance["download_error_already_downloaded"], video.Title));

                return;
            }


            // A video that arrives already Done is stored without queuing a download. Both
            // branches below queue it and mark it Starting; the manifest branch also forces
            // Quality to Auto.
            if (video.State != DownloadState.Done)
            {
                var downloadType = url.OriginalString.IndexOf("manifest") >= 0
                                           ? DownloadType.ManifestDownload
                                           : DownloadType.FileDownload;

                if (downloadType == DownloadType.ManifestDownload)
                {
                    video.Quality = VideoQuality.Auto;
                    AddDownload(video);
                    video.State = DownloadState.Starting;
                }
                else
                {
                    AddDownload(video);
                    video.State = DownloadState.Starting;
                }
                
            }

            video.IsReadyToPlay = true;

            RecordedVideos.Add(video);

            // The first argument is the added video and the second the removed one; RemoveRecord
            // sends the reverse.
            IoC.Get<IMessenger>().Send(new RecordsChangedMessage(video, null));

            // AddedDate sets the order in which LoadRecords requeues unfinished downloads on the
            // next start.
            video.AddedDate = DateTime.Now;

            // SaveVideo also creates the root\Id folder, through GetVideoFileName, before it
            // writes the data file.
            SaveVideo(video);

            if (SettingsManager.DisplayNotifications)
            {
                // Any exception from the notification is swallowed, so the record that was already
                // added and saved stays in place.
                try
                {
                    IoC.Get<INotificationManager>().ShowNotification(video, NotificationType.DownloadStarted);
                }
                catch
                {
                    
                }
                
            }
        }

        /// <summary>
        /// Fetches the video from the web service and hands it to the other overload. A null result
        /// does nothing, and any exception, including one from the nested AddRecord, is swallowed.
        /// Because the method is async void, callers cannot await it.
        /// </summary>
        public async void AddRecord(string identifier)
        {
            try
            {
                var element = await IoC.Get<IVideoWebService>().GetUserVideoAsync(identifier);

                if (element != null)
                {
                    AddRecord(element);
                }

            }
            catch
            {
                
            }
            
        }

        /// <summary>
        /// The extension is the text after the last '.' of the poster URL. For example,
        /// ".../img.jpg" gives root\Id\thumbnail.jpg. Returns an empty string when there is no
        /// poster.
        /// </summary>
        public string GetImageFilePath(VideoItem video)
        {
            if (video?.PosterUrl == null)
            {
                return string.Empty;
            }

            var fileExtension = video.PosterUrl.OriginalString.Substring(video.PosterUrl.OriginalString.LastIndexOf('.') + 1);

            return GetNormalizedFilePath(VideoStoreRoot, video.Id, string.Format("thumbnail.{0}", fileExtension));
        }

        public string GetMovieFilePath(VideoItem video)
        {
            var url = video?.Versions?.FirstOrDefault(v => v.StreamingUri != null)?.StreamingUri;

            if (video == null || url == null)
            {
                return string.Empty;
            }

            var fileName = url.OriginalString;
            
            // The tested segment includes its leading '/', so "/manifest(format=x)" matches too.
            // The matched segment is cut off along with its slash.
            if (fileName.Substring(fileName.LastIndexOf('/')).Contains("/manifest"))
            {
                fileName = fileName.Substring(0, fileName.LastIndexOf('/'));
            }

            var nameOnly = fileName.Substring(fileName.LastIndexOf('/') + 1);

            return GetNormalizedFilePath(VideoStoreRoot, video.Id, nameOnly);
        }

        /// <summary>
        /// Builds root\videoId\Subtitles\lang.ext, with ext taken after the last '.' of the URL.
        /// For example, Lang "en" and ".../sub.srt" give Subtitles\en.srt. Returns an empty string
        /// when Lang is empty or there is no URL.
        /// </summary>
        public string GetSubtitlePath(Subtitle subtitle, string videoId)
        {
            if (string.IsNullOrEmpty(subtitle?.Lang) || subtitle.Url == null)
            {
                return string.Empty;
            }

            var fileExtension = subtitle.Url.OriginalString.Substring(subtitle.Url.OriginalString.LastIndexOf('.') + 1);

            return GetNormalizedFilePath(VideoStoreRoot, videoId, "Subtitles", string.Format("{0}.{1}", subtitle.Lang, fileExtension));
        }

        /// <summary>
        /// Runs the lookup on a worker task, so RecordedVideos is read from that thread.
        /// </summary>
        public async Task<VideoItem> GetVideoById(string id)
        {
            return await TaskEx.Run(() => GetVideoByIdInternal(id));
        }

        /// <summary>
        /// Matches by Id only; the video argument must not be null.
        /// </summary>
        public bool IsRecorded(VideoItem video)
        {
            return RecordedVideos.Any(e => e.Id == video.Id);
        }

        /// <summary>
        /// Rebuilds RecordedVideos from the folders under the store root. Folders without a data
        /// file, and files that fail to deserialize, are skipped. The method then removes records
        /// whose licenses fail the check, requeues every download that is not Done, and finally
        /// loads licenses for all remaining key IDs.
        /// </summary>
        public async Task LoadRecords()
        {
            var directoriesPath = StorageManager.GetDirectoryNames(VideoStoreRoot);

            if (directoriesPath == null || !directoriesPath.Any())
            {
                RecordedVideos = new List<VideoItem>();
            }
            else
            {
                var loadedVideos = new List<VideoItem>();

                foreach (var directory in directoriesPath)
                {
                    // Compares with Path.GetFileName, so the test works whether the entries are
                    // bare names or full paths.
                    if (StorageManager.GetFileNames(directory).All(e => Path.GetFileName(e) != dataFileName))
                    {
                        continue;
                    }


                    var loadedVideo = StorageManager.OpenFileAndGet<VideoItem>(GetNormalizedFilePath(directory, dataFileName),
                                                                             FileMode.Open, @file =>
                                                                                                {
                                                                                                    var serializer = new DataContractJsonSerializer(typeof(VideoItem));

                                                                                                    try
                                                                                                    {
                                                                                                        var element = serializer.ReadObject(@file) as VideoItem;

                                                                                                        // Missing or unfinished thumbnails and subtitles are
                                                                                                        // queued here, before the license check. If the
                                                                                                        // record is removed afterwards, RemoveRecord cancels
                                                                                                        // them by the same keys. A null cast result throws
                                                                                                        // here and is turned into a skipped record by the
                                                                                                        // catch.
                                                                                                        CheckAssetsDownloads(element);

                                                                                                        return element;
                                                                                                    }
                                                                                                    catch
                                                                                                    {

                                                                                                        return null;
                                                                                                    }
                                                                                                });

                    if (loadedVideo != null)
                    {
                        loadedVideos.Add(loadedVideo);
                    }
                }
                // The list is assigned before the license check because CheckLicencesValidity and
                // RemoveRecord both work on RecordedVideos.
                RecordedVideos = loadedVideos;

                await CheckLicencesValidity();

                // Oldest AddedDate first, so unfinished downloads are requeued in the order they
                // were added. Done videos only had their assets checked during loading.
                foreach (var video in RecordedVideos.OrderBy(e => e.AddedDate))
                {
                    if (video.State == DownloadState.Done)
                    {
                        continue;
                    }

                    AddDownload(video);
                }
            }

            // Collects key IDs from every record that survived the license check; LoadLicenses is
            // called only when there is at least one.
            var kIDs = RecordedVideos.Where(e => e.KID != null).Select(e => e.KID.Value).ToArray();

            if (kIDs.Any())
            {
                LicensesManager.LoadLicenses(kIDs);
            }
        }

        /// <summary>
        /// Cancels the main, thumbnail and subtitle downloads using the keys they were added with:
        /// Id, Id + "_thumb", and Id + lang + "_smi". It then removes the entry by Id, deletes the
        /// stored files and the video folder, clears IsReadyToPlay and announces the removal.
        /// </summary>
        public void RemoveRecord(VideoItem video)
        {
            if (video == null)
            {
                return;
            }
           
            var videoUri = video?.Versions?.FirstOrDefault(v => v.StreamingUri != null)?.StreamingUri;

            DownloadService.CancelDownload(video.Id, videoUri);
            DownloadService.CancelDownload(video.Id + ThumbnailSuffix, video.PosterUrl);

            foreach (var sub in video?.Versions?.FirstOrDefault(v => v.StreamingUri != null)?.Subtitles ?? new Subtitle[0])
            {
                DownloadService.CancelDownload(video.Id + string.Format("{0}_smi", sub.Lang), sub.Url);
            }

            var element = RecordedVideos.FirstOrDefault(e => e.Id == video.Id);

            if (element != null)
            {
                RecordedVideos.Remove(element);
            }

            // The movie path may name either a folder or a file. A folder is cleaned out and
            // deleted; otherwise the file is deleted if it exists.
            var movieFile = GetMovieFilePath(video);

            if (Directory.Exists(movieFile))
            {
                StorageManager.CleanUpAndDeleteDirectory(movieFile);
            }
            else
            {
                StorageManager.DeleteFileIfExists(movieFile);
            }




            StorageManager.DeleteFileIfExists(GetImageFilePath(video));

            // The movie path's parent is root\Id. The data file and then that folder are removed
            // last, after the movie and thumbnail inside it.
            var directoryName = Path.GetDirectoryName(GetMovieFilePath(video));

            StorageManager.DeleteFileIfExists(GetNormalizedFilePath(directoryName, dataFileName));

            StorageManager.DeleteDirectory(directoryName);

            video.IsReadyToPlay = false;

            IoC.Get<IMessenger>().Send(new RecordsChangedMessage(null, video));
        }

        /// <summary>
        /// Writes the video as JSON to root\Id\video.data, truncating an existing file or creating
        /// a new one. Every handler calls this after changing a video, so the disk copy follows
        /// memory.
        /// </summary>
        public void SaveVideo(VideoItem video)
        {
            var videoPath = GetVideoFileName(video);

            var dataPath = GetNormalizedFilePath(Path.GetDirectoryName(videoPath), dataFileName);

            StorageManager.OpenFileAndDo(dataPath, StorageManager.FileExists(dataPath) ? FileMode.Truncate : FileMode.Create,
                                         FileAccess.Write, FileShare.None, @file =>
                                                                               {
                                                                                   var serializer =
                                                                                           new DataContractJsonSerializer(typeof(VideoItem));

                                                                                   serializer.WriteObject(@file, video);
                                                                               });
        }

        /// <summary>
        /// Queues the main download under the video Id. The type is ManifestDownload when the
        /// lowercased URL contains "manifest" and FileDownload otherwise. Asset checks run even
        /// when the video has no streaming URI.
        /// </summary>
        private void AddDownload(VideoItem video)
        {
            var url = video?.Versions?.FirstOrDefault(v => v.StreamingUri != null)?.StreamingUri;

            if (url != null)
            {
                var videoOutputPath = GetVideoFileName(video);

                var downloadType = url.OriginalString.ToLower(CultureInfo.InvariantCulture).IndexOf("manifest") >= 0
                                           ? DownloadType.ManifestDownload
                                           : DownloadType.FileDownload;
                DownloadService.AddDownload(video.Id, url, videoOutputPath, downloadType);
            }

            CheckAssetsDownloads(video);
        }

        /// <summary>
        /// Queues the thumbnail and each subtitle when the file is missing or has a ".lock" file
        /// beside it. Keys follow the Id pattern; for example, Id "abc" with Lang "en" gives
        /// "abcen_smi".
        /// </summary>
        private void CheckAssetsDownloads(VideoItem video)
        {
            if (video.PosterUrl != null)
            {
                var imageOutputPath = GetImageFilePath(video);

                if (!StorageManager.FileExists(imageOutputPath) || StorageManager.FileExists(imageOutputPath + ".lock"))
                {
                    DownloadService.AddDownload(video.Id + ThumbnailSuffix, video.PosterUrl, imageOutputPath, DownloadType.FileDownload, false, 0);
                }
            }

            var subtitles = video?.Versions?.FirstOrDefault(v => v.StreamingUri != null)?.Subtitles;

            if (subtitles != null && subtitles.Length > 0)
            {
                foreach (var sub in subtitles)
                {
                    var subPath = GetSubtitlePath(sub, video.Id);

                    if (!StorageManager.FileExists(subPath) || StorageManager.FileExists(subPath + ".lock"))
                    {
                        DownloadService.AddDownload(video.Id + string.Format("{0}_smi", sub.Lang), sub.Url, subPath, DownloadType.FileDownload, false, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Iterates over a copy because RemoveRecord changes RecordedVideos during the loop. A
        /// video stays if any license is usable with no expiration, or expires today or later. A
        /// license with Usable false and tomorrow's date still keeps the video. A null result, or
        /// no such license, removes it.
        /// </summary>
        private async Task CheckLicencesValidity()
        {
            var videos = RecordedVideos.ToArray();

            foreach (var video in videos)
            {
                if (video.KID == null)
                {
                    continue;
                }

                var result = await LicensesManager.CheckLicense(video.KID.Value);

                // For a license without a date, ExpirationDate >= DateTime.Today is false, so such
                // a license counts only when it is usable.
                if (result == null || !result.Any(l => (l.Usable && l.ExpirationDate == null) || l.ExpirationDate >= DateTime.Today))
                {
                    RemoveRecord(video);    
                }
                                
            }
        }

        /// <summary>
        /// Returns at once when the queue is empty or a request is busy. Otherwise it marks itself
        /// busy, takes the oldest entry, fetches a PlayReady DRM token for the video, and starts a
        /// LicenseAcquirer with that token as challenge custom data and the header's raw bytes.
        /// </summary>
        private async void DequeueLicenseRequest()
        {
            if (!licenseRequestQueue.Any() || isLicenseRequestBusy)
            {
                return;
            }

            isLicenseRequestBusy = true;

            var input = licenseRequestQueue.Dequeue();

            var inputVar = input.Item1;

            var video = input.Item2;

            var result = await IoC.Get<IVideoWebService>().GetDrmTokenForVideoAsync(video.Id, DrmType.PlayReady);

            // When the token comes back empty, no acquisition starts and no completion handler
            // runs.
            if (!string.IsNullOrEmpty(result))
            {
                var licenseAcquirer = new LicenseAcquirer{ ChallengeCustomData = result };


                // On completion the busy flag is cleared and the video saved. The rest runs on the
                // UI dispatcher: an error shows a popup and removes the record, and either way the
                // next queued request is started.
                licenseAcquirer.AcquireLicenseCompleted += (s, e) =>
                                                            {
                                                                isLicenseRequestBusy = false;

                                                                SaveVideo(video);

                                                                Deployment.Current.Dispatcher.BeginInvoke(
                                                                                                          () =>
                                                                                                              {
                                                                                                                  if (e.Error != null)
                                                                                                                  {
                                                                                                                      var textRresources =
                                                                                                                              IoC.Get
                                                                                                                                      <
                                                                                                                                      ConfigurationHelper
                                                                                                                                      >
                                                                                                                                      ()
                                                                                                                                      .TextResources;

                                                                                                                      IoC.Get<IPopupManager>()
                                                                                                                         .ShowMessage(
                                                                                                                                      textRresources
                                                                                                                                              [
                                                                                                                                              "download_error_license_title"
                                                                                                                                              ],
                                                                                                                                      textRresources
                                                                                                                                              [
                                                                                                                                              "download_error_license_message"
                                                                                                                                              ], "");

                                                                                                                      RemoveRecord(video);
                                                                                                                  }

                                                                                                                  // This call after every completion, success or
                                                                                                                  // error, is what carries the queue forward one
                                                                                                                  // request at a time.
                                                                                                                  DequeueLicenseRequest();
                                                                                                              });
                                                            };

                licenseAcquirer.AcquireLicenseAsync(inputVar.RawHeader);
            }
        }

        /// <summary>
        /// Adds the request and tries to start it. If another request is in flight, the attempt
        /// returns at once and the entry waits for the running request's completion handler.
        /// </summary>
        private void EnqueueVideoForLicenseRequest(PlayReadyHeaderMessage mess, VideoItem video)
        {
            licenseRequestQueue.Enqueue(Tuple.Create(mess, video));

            DequeueLicenseRequest();
        }

        /// <summary>
        /// Returns null for a null or empty Id, otherwise the first record with that Id.
        /// </summary>
        private VideoItem GetVideoByIdInternal(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            return RecordedVideos.FirstOrDefault(e => e.Id == id);
        }

        /// <summary>
        /// Same path as GetMovieFilePath, but first creates the root\Id folder when it is missing.
        /// It is used wherever something is about to be written there.
        /// </summary>
        private string GetVideoFileName(VideoItem video)
        {
            var fileName = GetMovieFilePath(video);

            string directoryName = Path.GetDirectoryName(fileName);

            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }   

            return fileName;
        }

        /// <summary>
        /// RecordedVideos is null while HandleVideoStoreChangedMessage reloads, so messages
        /// arriving then are dropped. A video matches only when both its Id and one version's
        /// StreamingUri equal the message's, so thumbnail and subtitle downloads, which use other
        /// keys, never match. Messages for videos already Done are ignored.
        /// </summary>
        private void HandleDownloadStateChangedMessage(DownloadStateChangedMessage msg)
        {
            if (RecordedVideos == null)
            {
                return;
            }

            var video =
                RecordedVideos.FirstOrDefault(
                                              e => e.Versions.Any(v => v.StreamingUri == msg.DownloadUri) && e.Id == msg.Id);

            if (video == null || video.State == DownloadState.Done)
            {
                return;
            }

            // A failed download shows a popup on the UI dispatcher and removes the whole record,
            // files included; nothing is saved afterwards.
            if (msg.State == DownloadState.Error)
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                                                          () =>
                                                              {
                                                                  IoC.Get<IPopupManager>()
                                                                     .ShowMessage(
                                                                                  TextResources.Instance.Resources[
                                                                                          "download_error_download_title"],
                                                                                  string.Format(
                                                                                                TextResources.Instance
                                                                                                                 .Resources[
                                                                                                                 "download_error_download_message"],
                                                                                                video.Title), "");
                                                              });

                RemoveRecord(video);
                return;
            }

            if (msg.State == DownloadState.Done && SettingsManager.DisplayNotifications)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            IoC.Get<INotificationManager>().ShowNotification(video, NotificationType.DownloadFinished);
                        }
                        catch
                        {
                            
                        }     
                    });
                    
                
            }

            // A Canceled message leaves the stored state as it was, for example Starting. The
            // video is still saved below, and because it is not Done, LoadRecords will requeue it.
            if (msg.State != DownloadState.Canceled)
            {
                video.State = msg.State;
            }

            if (msg.State == DownloadState.Done)
            {
                video.DateDownloaded = DateTime.Now;
            }


            SaveVideo(video);
        }

        /// <summary>
        /// Finds the record whose version URI matches the message's file URI, stores the key ID
        /// taken from the header, and refreshes that license. If none is usable with an expiration
        /// after now or no expiration, the video is queued for a license request. Unlike
        /// CheckLicencesValidity, this test always requires Usable. Exceptions are ignored, and the
        /// video is still saved so the key ID persists.
        /// </summary>
        private async void HandlePlayReadyHeader(PlayReadyHeaderMessage msg)
        {
            
            VideoItem video = RecordedVideos.FirstOrDefault(e => e.Versions.Any(v => v.StreamingUri == msg.FileUri));

            if (video != null)
            {
                var kID = PlayreadyHelper.ExtractKID(msg.Header);

                if (kID != null)
                {
                    try
                    {
                        video.KID = kID;

                        await LicensesManager.CheckLicense(kID.Value);

                        if (
                                !LicensesManager.GetLicenses(kID.Value)
                                                .Any(
                                                     e =>
                                                     e.Usable && (e.ExpirationDate > DateTime.Now ||
                                                     e.ExpirationDate == null)))
                        {
                            EnqueueVideoForLicenseRequest(msg, video);
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                SaveVideo(video);
            }
        }

        /// <summary>
        /// Matches by Id only, unlike the state handler, which also compares URIs. Messages for
        /// videos already Done are ignored.
        /// </summary>
        private void HandleProgressChangedMessage(DownloadProgressChangedMessage msg)
        {
            if (RecordedVideos == null)
            {
                return;
            }

            var video =
                RecordedVideos.FirstOrDefault(
                                              e => e.Id == msg.Id);

            if (video == null || video.State == DownloadState.Done)
            {
                return;
            }

            // The ready-to-play notification fires only on the first transition from not ready to
            // ready.
            if (!video.IsReadyToPlay && msg.IsReadyToPlay)
            {
                if (SettingsManager.DisplayNotifications)
                {
                    try
                    {
                        IoC.Get<INotificationManager>().ShowNotification(video, NotificationType.DownloadReadyToPlay);
                    }
                    catch
                    {
                         
                    }
                }
            }

            // The flag never goes back to false here. Every progress message also rewrites the
            // data file.
            video.IsReadyToPlay = video.IsReadyToPlay || msg.IsReadyToPlay;
            video.ProgressValue = msg.ProgressValue;

            SaveVideo(video);
        }

        /// <summary>
        /// Releases the current downloads and nulls the list so the message handlers return early
        /// during the reload. LoadRecords then assigns a new list in both of its branches.
        /// </summary>
        private async void HandleVideoStoreChangedMessage()
        {
            DownloadService.ReleaseDownloads();
            RecordedVideos = null;
            await LoadRecords();
        }
    }
}
