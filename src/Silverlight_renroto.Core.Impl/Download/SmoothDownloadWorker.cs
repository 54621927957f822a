/*
 * Downloads one Smooth Streaming asset for offline use and reports its progress through messenger
 * messages. The constructor builds the asset description and, when online, starts an
 * initialization task. That task reads the manifest, publishes any PlayReady header, obtains a
 * PIFFAssetManager and moves the state to Waiting. Start, Pause, MarkWaiting, Cancel and
 * PauseNoConnection then create or dispose that manager. The state setter posts a change message
 * on the UI dispatcher. A nested listener routes cache-manager progress and manifest notifications
 * back to this worker, which ignores notifications from other managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.MediaPlatform.EnhancedMovies.Cache;
using NExtensions;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using NExtensions.Messaging;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using System.Windows;
using System.Text;

namespace Silverlight_renroto.Core.Impl.Download
{
    public class SmoothDownloadWorker : IDownloadWorker
    {
        /// <summary>
        /// Backing field for State; it is only changed through the setter so every change is
        /// broadcast.
        /// </summary>
        private DownloadState state;
        private AssetInfo assetInfo;
        /// <summary>
        /// State to restore by ResumeOldState once connectivity returns; Start sets it to
        /// Downloading when it is called offline.
        /// </summary>
        private DownloadState oldState;

        #region Ctor & dtor

        public SmoothDownloadWorker(string id, Uri downloadUri, string filePath, bool requireUserToStart, long videoQuality, DownloadType type)
        {
            RequireUserToStart = requireUserToStart;
            Type = type;
            listener = new MessageListener(this);
            Id = id;
            FileUri = downloadUri;
            FilePath = filePath;
            VideoQuality = videoQuality;
            // The same AssetInfo instance is used to get the manager and to unregister it, so it
            // is built once here.
            assetInfo = new AssetInfo(Id, FilePath, new List<Uri>() {FileUri}, VideoQuality, null, 50);
            // Offline construction skips initialization; ResumeOldState runs it later because
            // isInitialized stays false.
            if (!IoC.Get<INetworkConnectivity>().HasInternetAccess)
            {
                State = DownloadState.HasNoConnection;
                return;
            }

            // Not awaited; InitializeDownloader stores its task before its first await, so a Start
            // right after construction can wait on it.
            InitializeDownloader();
        }

        ~SmoothDownloadWorker()
        {
            // The listener holds messenger registrations, so they are released only when this
            // worker is finalized.
            listener.Dispose();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Retrieves the information located in the manifest of the asset.
        /// </summary>
        /// <returns>If the retrieval of the manifest was successful, otherwise false.</returns>
        public async Task<bool> RetrieveManifestInfo()
        {
            // On success the result is true whether or not a protection header was found; a
            // WebException returns false after the state is set.
            using (WebClient wc = new WebClient())
            {
                try
                {
                    String response = await wc.DownloadStringTaskAsync(FileUri);
                    //Create XML parser
                    XmlReader r = XmlReader.Create(new System.IO.StringReader(response));
                    //Keep reader at current position and search child because <SmoothStreamingMedia> can have multiple <Protection>
                    if (r.ReadToFollowing("SmoothStreamingMedia") &&
                        //Read to <Protection> node
                        r.ReadToDescendant("Protection") &&
                        //Read to < ProtectionHeader> node
                        r.ReadToDescendant("ProtectionHeader"))
                    {
                        // The element content is Base64 and decodes to UTF-16 text, hence
                        // Encoding.Unicode below.
                        String contenu = r.ReadElementContentAsString();
                        //SSME header directly convert to UnicodeBytes (content from ProtectionHeader is Base64)
                        byte[] unicodeBytes = Convert.FromBase64String(contenu);

                        //Convert to string to use IndexOf which is not available with ByteArray
                        contenu = System.Text.Encoding.Unicode.GetString(unicodeBytes, 0, unicodeBytes.Length);
                        //Begin of PlayReady header
                        int debutLaWrmHeader = contenu.IndexOf("<WRMHE");
                        //Remove the unecessary data (Base64 encode of the predefined guid)
                        contenu = contenu.Substring(debutLaWrmHeader);
                        // Both the trimmed header text and the raw decoded bytes are sent, on the
                        // UI dispatcher.
                        Deployment.Current.Dispatcher.BeginInvoke(() => IoC.Get<IMessenger>().Send<PlayReadyHeaderMessage>(new PlayReadyHeaderMessage(Id, FileUri, contenu, unicodeBytes)));
                    }
                    return true;
                }
                catch (WebException)
                {
                    // Waits for the first connectivity check, which tells a lost connection apart
                    // from a missing manifest.
                    if (!await IoC.Get<INetworkConnectivity>().WaitFirstInternetCheck())
                    {
                        State = DownloadState.HasNoConnection;
                    }
                    else
                    {
                        State = DownloadState.FileNotFound;
                    }
                    return false;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Starts the downloading.
        /// </summary>
        public async void Start()
        {
            // Start may run while initialization is still in progress, so it waits for it before
            // checking the state.
            if (initializeDownloaderTask != null)
                await initializeDownloaderTask;

            // A missing file or a cancelled worker (Free) is never restarted.
            if (State == DownloadState.FileNotFound || State == DownloadState.Free) return;

            if (!IoC.Get<INetworkConnectivity>().HasInternetAccess)
            {
                // Offline, the request is remembered so ResumeOldState can call Start again.
                oldState = DownloadState.Downloading;
                return;
            }

            State = DownloadState.Downloading;

            // Pause, MarkWaiting and PauseNoConnection drop the manager, so it is recreated here
            // when needed.
            if (DownloadManager == null)
            {
                DownloadManager = await SmoothStreamingCacheManager.GetAssetManagerAsync(assetInfo);
            }

            // The download is started on the UI dispatcher and not awaited; Start returns before
            // the download begins.
            Deployment.Current.Dispatcher.InvokeAsync(() => { DownloadManager.StartDownloadAsync(false); }).NotAwaited();
        }

        /// <summary>
        /// Cancels the download.
        /// </summary>
        public void Cancel()
        {
            // Setting Free first makes any later Start return early.
            State = DownloadState.Free;
            if (DownloadManager != null)
            {
                DownloadManager.CancelDownloadAsync(false);
                DownloadManager.Dispose();
                DownloadManager = null;
            }
            // Unlike Pause, Cancel also unregisters the asset from the cache manager.
            SmoothStreamingCacheManager.Unregister(assetInfo);
        }

        /// <summary>
        /// Pauses the download.
        /// </summary>
        public void Pause()
        {
            State = DownloadState.Paused;
            if (DownloadManager == null)
                return;
            DownloadManager.CancelDownloadAsync(false);
            DownloadManager.Dispose();
            DownloadManager = null;
        }

        /// <summary>
        /// Saves the current state before replacing it, so a later ResumeOldState returns to, for
        /// example, Downloading.
        /// </summary>
        public void PauseNoConnection()
        {
            oldState = State;
            if (DownloadManager != null)
            {
                DownloadManager.CancelDownloadAsync(false);
                DownloadManager.Dispose();
                DownloadManager = null;
            }
            State = DownloadState.HasNoConnection;
        }

        /// <summary>
        /// Marks the asset as waiting, in order to start the download later.
        /// </summary>
        public void MarkWaiting()
        {
            State = DownloadState.Waiting;
            if (DownloadManager == null)
                return;
            DownloadManager.CancelDownloadAsync(false);
            DownloadManager.Dispose();
            DownloadManager = null;
        }

        /// <summary>
        /// Runs initialization first if it never completed, then restores the saved state and
        /// restarts only a download that was active.
        /// </summary>
        public async void ResumeOldState()
        {
            if (!isInitialized)
                await InitializeDownloader();
            State = oldState;
            if (oldState == DownloadState.Downloading)
                Start();
        }

        #endregion


        #region Properties
        /// <summary>
        /// The id of the download item.
        /// </summary>
        public String Id { get; private set; }

        /// <summary>
        /// File uri of the video.
        /// </summary>
        public Uri FileUri { get; private set; }

        /// <summary>
        /// Progress value of the download.
        /// </summary>
        public int ProgressValue { get; private set; }

        /// <summary>
        /// Indicates that the user should start the download.
        /// </summary>
        public bool RequireUserToStart { get; private set; }

        /// <summary>
        /// State of the item.
        /// </summary>
        public DownloadState State
        {
            get { return state; }
            set
            {
                // Setting the same value again sends no message.
                if (state != value)
                {
                    state = value;
                    // The captured value is sent, not the field, so the message matches this
                    // change even if the state changes again before the dispatcher runs it.
                    Deployment.Current.Dispatcher.BeginInvoke(() => IoC.Get<IMessenger>().Send<DownloadStateChangedMessage>(new DownloadStateChangedMessage(Id, FileUri, value, this)));
                }
            }
        }

        public DownloadType Type { get; private set; }
        /// <summary>
        /// Null whenever the worker is paused, waiting, cancelled or offline; the progress handlers
        /// compare senders against it.
        /// </summary>
        protected PIFFAssetManager DownloadManager { get; private set; }
        protected String FilePath { get; private set; }

        protected long VideoQuality { get; private set; }

        #endregion

        #region Private methods

        private async Task InitializeDownloader()
        {
            // Runs on a background task; property updates are marshalled back through the
            // dispatcher.
            initializeDownloaderTask = TaskEx.Run(async () =>
            {
                // A failed manifest read leaves isInitialized false and the state as set by
                // RetrieveManifestInfo.
                if (!await RetrieveManifestInfo())
                    return;

                if (DownloadManager == null)
                {
                    DownloadManager = await SmoothStreamingCacheManager.GetAssetManagerAsync(assetInfo);
                }

                await Deployment.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Seeds progress from the asset log, so a partly downloaded asset resumes at
                    // its saved percentage.
                    ProgressValue = (int) DownloadManager.AssetLog.TotalProgress;
                    // Keeps Downloading if Start already ran; any other state becomes Waiting.
                    if (State != DownloadState.Downloading)
                        State = DownloadState.Waiting;
                    isInitialized = true;
                });
            });
            await initializeDownloaderTask;
        }

        private void OnCompleted()
        {
            // Progress is forced to 100 before Finished is broadcast, so listeners see a full bar.
            ProgressValue = 100;
            State = DownloadState.Finished;
            SmoothStreamingCacheManager.Unregister(assetInfo);
        }

        private void OnDownloadProgress(object sender, PIFFDownloadProgressEventArgs e)
        {
            // Every worker gets every progress message, so messages from other managers are
            // dropped.
            if (sender != DownloadManager)
                return;
            ProgressValue = (int)e.TotalPercentDownloaded;
            bool isVideo = e.TrackID.ToLowerInvariant() == "video";
            // Unlike state changes, this message is sent on the current thread, not through the
            // dispatcher.
            IoC.Get<IMessenger>().Send(new DownloadProgressChangedMessage(ProgressValue, Id, isVideo));
            // Reaching exactly 100 percent completes the download, sets Finished and unregisters
            // the asset.
            if (e.TotalPercentDownloaded == 100)
                OnCompleted();
        }

        private void OnManifestProcessed(PIFFAssetManager manager)
        {
            // A manifest notification for this worker's manager while it is not downloading is
            // treated as completion.
            if (manager != DownloadManager || manager.IsDownloading)
                return;
            OnCompleted();
        }

        #endregion

        #region Private classes

        private class MessageListener : MessageListenerBase<SmoothDownloadWorker>
        {
            public MessageListener(SmoothDownloadWorker target) : base(target)
            {
                // Each registration forwards to the worker through HandleMessage, passing the
                // manager and the event data.
                Messenger.Register<PIFFAssetManagerProgress>(this, mess => HandleMessage(o => o.OnDownloadProgress(mess.Manager, mess.Progress)));
                Messenger.Register<PIFFManifestProcessed>(this, mess => HandleMessage(o => o.OnManifestProcessed(mess.Manager)));
            }

        }
        #endregion

        /// <summary>
        /// Set only after the manifest read succeeded and a manager was obtained.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Kept so Start can wait for an initialization still in progress.
        /// </summary>
        private Task initializeDownloaderTask;

        private MessageListener listener;
    }
}
