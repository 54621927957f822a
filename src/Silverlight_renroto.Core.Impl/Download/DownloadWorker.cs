using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using NExtensions;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using NExtensions.Primitives;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.IO;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Impl.Download
{
    /// <summary>
    /// Downloads one URI into a file and can resume it. A sibling ".lock" file stores the total
    /// byte count, so a later worker knows the size without asking the server again. Its presence
    /// also marks the download as unfinished. State and progress changes go out through the
    /// messenger.
    /// </summary>
    internal class DownloadWorker : IDownloadWorker
    {
        #region Static Fields
        private const string LOCK_SUFFIX = ".lock";
        /// <summary>
        /// Each read fills up to 64 KiB, and every chunk is appended to the file and reported as
        /// progress.
        /// </summary>
        private const int PACKET_SIZE = 65536;
        /// <summary>
        /// Filled with the bytes already on disk and the total size, e.g. 1000 and 5000 give
        /// "bytes=1000-5000".
        /// </summary>
        private const string BYTES_RANGE = "bytes={0}-{1}";

        public static StorageManager StorageManager;
        #endregion

        #region Fields
        private DownloadState state;
        private string lockFilePath;
        private long position;
        private long totalFileSize = -1;
        private WebClient client;
        private DownloadState oldState;
        private bool cancelRequested;
        private List<string> targetFilePathsToCopy = new List<string>();
        #endregion

        #region Constructors
        /// <summary>
        /// Routes both schemes through the client HTTP stack, which the HEAD request and the Range
        /// header in Start use.
        /// </summary>
        static DownloadWorker()
        {
            WebRequest.RegisterPrefix("http://", System.Net.Browser.WebRequestCreator.ClientHttp);
            WebRequest.RegisterPrefix("https://", System.Net.Browser.WebRequestCreator.ClientHttp);
            StorageManager = new StorageManager();
        }

        public DownloadWorker(string id, Uri fileUri, string filePath, bool requireUserToStart, DownloadType type, bool start)
        {
            this.RequireUserToStart = requireUserToStart;
            this.Type = type;
            this.Id = id;

            // create missing folders up to the file
            List<string> directoriesToCreate = new List<string>();
            // Walks up from the file's folder, inserting at the front so parents are created
            // before children; e.g. "a/b/c.mp4" yields ["a", "a/b"].
            for (string dir = Path.GetDirectoryName(filePath); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                directoriesToCreate.Insert(0, dir);
            foreach (string directory in directoriesToCreate)
                if (StorageManager.DirectoryExists(directory) == false)
                    StorageManager.CreateDirectory(directory);

            // try to read the size of the file to download, if it was already in progress
            this.lockFilePath = filePath + LOCK_SUFFIX;
            // The first line of the lock file is the total size. An empty or unparsable line
            // leaves totalFileSize at -1, so Start asks the server again.
            if (File.Exists(this.lockFilePath))
            {
                try
                {
                    using (FileStream file = File.Open(this.lockFilePath, FileMode.Open))
                    using (StreamReader reader = new StreamReader(file))
                    {
                        long size;
                        string text = reader.ReadLine();
                        if (!string.IsNullOrEmpty(text) && long.TryParse(text, out size))
                            this.totalFileSize = size;
                    }
                }
                catch (Exception)
                {
                    // if the file was corrupted then just download from 0 again and delete file if already present
                    this.totalFileSize = -1;
                    // The partial data is deleted as well, since its length can no longer be
                    // checked against a known total.
                    File.Delete(this.lockFilePath);
                    File.Delete(filePath);
                }
            }

            // set all fields
            this.FileUri = fileUri;
            this.FinalFilePath = filePath;

            // start downloading if required
            if (start)
                this.Start();
            else
                this.State = DownloadState.Paused;
        }
        #endregion

        #region Properties
        internal string FinalFilePath { get; private set; }

        #region IDownloadWorker Members
        public Uri FileUri { get; private set; }
        public string Id { get; private set; }
        public int ProgressValue { get; set; }
        public bool RequireUserToStart { get; private set; }

        /// <summary>
        /// Sends DownloadStateChangedMessage only on an actual change, posted to the UI dispatcher.
        /// The message carries the value captured here, even if the state changes again before it
        /// is dispatched.
        /// </summary>
        public DownloadState State
        {
            get { return this.state; }
            set
            {
                if (this.state != value)
                {
                    this.state = value;
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        IoC.Get<IMessenger>().Send(new DownloadStateChangedMessage(this.Id, this.FileUri, value, this));
                    });
                }
            }
        }

        public DownloadType Type { get; private set; }
        #endregion
        #endregion

        #region Methods
        #region IDownloadWorker Members
        public void AddTargetFilePath(string filePath)
        {
            this.targetFilePathsToCopy.Add(filePath);
        }

        /// <summary>
        /// State is set before cancelRequested and CancelAsync, so the read loop stops and its
        /// catch deletes the partial file. Removing the lock file makes a new worker fetch the size
        /// again.
        /// </summary>
        public void Cancel()
        {
            this.State = DownloadState.Cancelled;
            this.cancelRequested = true;
            if (this.client != null)
                this.client.CancelAsync();
            this.client = null;
            if (StorageManager.FileExists(this.lockFilePath))
                StorageManager.DeleteFile(this.lockFilePath);
        }

        public void MarkWaiting()
        {
            this.State = DownloadState.Waiting;
            if (this.client != null)
                this.client.CancelAsync();
        }

        public void Pause()
        {
            this.State = DownloadState.Paused;
            if (this.client != null)
                this.client.CancelAsync();
        }

        /// <summary>
        /// Remembers the current state so ResumeOldState can restore it once connectivity returns.
        /// </summary>
        public void PauseNoConnection()
        {
            this.oldState = this.State;
            this.State = DownloadState.PausedNoConnection;
            if (this.client != null)
                this.client.CancelAsync();
        }

        /// <summary>
        /// Only a worker that was downloading is restarted. Start runs up to its first await before
        /// the state is set back to the saved one.
        /// </summary>
        public void ResumeOldState()
        {
            if (this.oldState == DownloadState.Downloading)
                this.Start();
            this.State = this.oldState;
        }

        /// <summary>
        /// async void, so callers cannot await it and every outcome shows only through State.
        /// Steps: check connectivity, HEAD for the size if unknown, resume from the length of any
        /// partial file, then a ranged GET that appends chunks.
        /// </summary>
        public async void Start()
        {
            if (IoC.Get<INetworkConnectivity>().HasInternetAccess == false)
            {
                // Recorded as downloading so that ResumeOldState calls Start again when the
                // connection comes back.
                this.oldState = DownloadState.Downloading;
                this.State = DownloadState.PausedNoConnection;
                return;
            }

            // creates a new web client if not already present
            if (this.client == null)
                this.client = new WebClient();

            // check if we still have to get the total file size
            if (this.totalFileSize < 0)
            {
                // create a web request just to know the file total size and some httpheaders
                try
                {
                    HttpWebRequest request = WebRequest.CreateHttp(this.FileUri);
                    request.Method = "HEAD";
                    // A text/html content type is taken as an error page rather than the file, and
                    // the download fails without retrying.
                    WebResponse response = await Task.Factory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, null);

                    // unfortunately can't set realease file size, so set the total file size on the lock file
                    if (response.Headers[HttpRequestHeader.ContentType] == "text/html")
                    {
                        // this file is not found or is not accessible so set the state to failed
                        this.State = DownloadState.Failed;
                        return;
                    }

                    // insert in the lock file from what size to start
                    string strSize = response.Headers[HttpRequestHeader.ContentLength];
                    // Without Content-Length the size stays -1, so the next Start repeats the HEAD
                    // request. An empty lock file still marks the download as in progress.
                    if (string.IsNullOrEmpty(strSize) == false)
                    {
                        this.totalFileSize = long.Parse(strSize);
                        // The old lock file is removed first because CreateNew fails when the file
                        // already exists.
                        StorageManager.DeleteFileIfExists(this.lockFilePath);
                        StorageManager.OpenFileAndDo(this.lockFilePath, FileMode.CreateNew, (file) =>
                        {
                            using (StreamWriter writer = new StreamWriter(file))
                            {
                                writer.WriteLine(this.totalFileSize);
                                writer.Flush();
                            }
                        });
                    }
                    else if (StorageManager.FileExists(this.lockFilePath) == false)
                        StorageManager.CreateFile(this.lockFilePath);
                }
                catch
                {
                    // if we get an exception here then the file was not found or could not be accessible, treat this as failed
                    this.State = DownloadState.Failed;
                    return;
                }
            }

            // open the file and move to the last position to servere resume the download
            if (StorageManager.FileExists(this.FinalFilePath))
                this.position = StorageManager.OpenFileAndGet(this.FinalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, (file) => { return file.Length; });
            else
                StorageManager.OpenFileAndDo(this.FinalFilePath, FileMode.CreateNew, (file) => { });

            // signal the download progress at the file we already have
            if (this.position != 0)
            {
                // The resume offset is the length of the partial file already on disk; e.g. 32768
                // of 131072 bytes reports 25.
                this.ProgressValue = (int)((double)this.position / (double)this.totalFileSize * 100);
                this.OnProgressChanged();
            }

            // the file may already be complete, e.g. when a target was added after the download ended
            if (this.totalFileSize >= 0 && this.position >= this.totalFileSize)
            {
                // Reached only with a known size, because an unknown size (-1) cannot tell whether
                // the file is complete.
                StorageManager.DeleteFileIfExists(this.lockFilePath);
                this.OnCompleted();
                return;
            }

            // start to download the needed bytes
            try
            {
                // The range starts at the resume offset, so only the missing bytes are requested.
                this.client.Headers[HttpRequestHeader.Range] = string.Format(BYTES_RANGE, this.position, this.totalFileSize);
                this.State = DownloadState.Downloading;
                Stream stream = await this.client.OpenReadTaskAsync(this.FileUri);

                // loop to read the rest of the stream and write to file
                byte[] bytes = new byte[PACKET_SIZE];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(bytes, 0, bytes.Length)) > 0)
                {
                    // Pause, MarkWaiting and Cancel change State, so the next chunk aborts the
                    // loop through the catch below.
                    if (this.State != DownloadState.Downloading)
                        throw new OperationCanceledException();
                    // If the file was deleted meanwhile, the loop aborts instead of letting Append
                    // recreate a file that lacks its start.
                    if (File.Exists(this.FinalFilePath) == false)
                        throw new FileNotFoundException();

                    // open a new filestream everytime because otherwise it doesn't update the file when separate applications read it while download open the file
                    using (FileStream file = new FileStream(this.FinalFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // A new stream is opened for each chunk; FileShare.ReadWrite lets other
                        // readers see the growing file.
                        file.Write(bytes, 0, bytesRead);
                        this.position = file.Position;
                        this.ProgressValue = (int)((double)this.position / (double)this.totalFileSize * 100);
                        this.OnProgressChanged();
                    }
                }
            }
            catch
            {
                // Cancelled: the partial file is deleted. Paused, Waiting, or no connection: the
                // file is kept for a later resume. Still Downloading with a connection: the
                // download retries after one minute. Any other state with a connection: the
                // download is marked Failed.
                if (this.cancelRequested)
                    StorageManager.DeleteFileIfExists(this.FinalFilePath);
                else
                {
                    // do nothing if the client was cancelled on purpose
                    if (this.State != DownloadState.Paused && this.State != DownloadState.Waiting && IoC.Get<INetworkConnectivity>().HasInternetAccess)
                    {
                        // if somehow IO exception occured but internet is still available, try to Start() download again later                        
                        if (IoC.Get<INetworkConnectivity>().HasInternetAccess && this.State == DownloadState.Downloading)
                            ActionExtensions.Delay(this.Start, TimeSpan.FromMinutes(1));
                        else // otherwise mark the file as Failed without retrying because likely file doesn't exists on the server
                            this.State = DownloadState.Failed;
                    }
                }
                return;
            }

            // if download ended, check that all data has been downloaded
            if (this.position >= this.totalFileSize)
            {
                // If the stream ended before the total arrived, nothing happens here and the state
                // stays Downloading.
                StorageManager.DeleteFileIfExists(this.lockFilePath);
                this.OnCompleted();
            }
        }
        #endregion

        private void OnProgressChanged()
        {
            // The message flags completion once progress reaches 100.
            bool completed = this.ProgressValue >= 100;
            IoC.Get<IMessenger>().Send(new DownloadProgressChangedMessage(this.ProgressValue, this.Id, completed));
        }

        /// <summary>
        /// Copies the finished file to every path given to AddTargetFilePath. The whole file is
        /// read into memory once and then written to each target, overwriting it.
        /// </summary>
        private void OnCompleted()
        {
            this.State = DownloadState.Completed;

            // copy file to other paths if provided
            if (this.targetFilePathsToCopy.Any())
            {
                using (FileStream file = File.Open(this.FinalFilePath, FileMode.Open))
                {
                    byte[] bytes = new byte[file.Length];
                    file.Read(bytes, 0, (int)file.Length);
                    foreach (string path in this.targetFilePathsToCopy)
                    {
                        using (FileStream targetFile = File.Open(path, FileMode.Create))
                            targetFile.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }
        #endregion
    }
}
