/*
 * Message classes sent through the MvvmLight messenger, where each message's type decides which
 * registered handlers receive it. The two empty classes signal only that something changed. Most
 * classes take their values in the constructor and expose them through private setters;
 * LicenseStateChangedMessage is the exception, with public setters. App turns the smooth-streaming
 * cache manager's progress and manifest events into PIFFAssetManagerProgress and
 * PIFFManifestProcessed, and it merges LocalizedResourcesChangedMessage into the shared
 * TextResources.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.MediaPlatform.EnhancedMovies.Cache;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Messaging
{
	public class ApiConfigurationChangedMessage
	{
	}

	public class VideoStoreChanged
	{
	}

	public class LocalizedResourcesChangedMessage
	{
		/// <summary>
		/// The dictionary is stored by reference, not copied, so the sender and every receiver
		/// share the same instance.
		/// </summary>
		public LocalizedResourcesChangedMessage(Dictionary<string, string> resources)
		{
			Resources = resources;
		}

		public Dictionary<string, string> Resources { get; private set; }
	}

	public class TooMuchDevicesMessage
	{
		public TooMuchDevicesMessage(string messageKey)
		{
			MessageKey = messageKey;
		}

		public string MessageKey { get; private set; }
	}

	public class AuthenticatedUserChangedMessage
	{
		public AuthenticatedUserChangedMessage(bool isAuthenticated)
		{
			IsAuthenticated = isAuthenticated;
		}

		public bool IsAuthenticated { get; private set; }
	}

	public class LicenseStateChangedMessage
	{
		/// <summary>
		/// These properties are set after construction, so a receiver sees Guid.Empty or null for
		/// any value the sender did not assign.
		/// </summary>
		public Guid KeyId { get; set; }

		public MediaLicense[] Licenses { get; set; }
	}

	public class RecordsChangedMessage
	{
		public RecordsChangedMessage(VideoItem addedVideo, VideoItem removedVideo)
		{
			AddedVideo = addedVideo;
			RemovedVideo = removedVideo;
		}

		public VideoItem AddedVideo { get; private set; }

		public VideoItem RemovedVideo { get; private set; }
	}

	public class DownloadStateChangedMessage
	{
		/// <summary>
		/// State is the value given here, while Worker.State stays settable, so by the time a
		/// receiver reads them the two can differ.
		/// </summary>
		public DownloadStateChangedMessage(string id, Uri downloadUri, DownloadState state, IDownloadWorker worker)
		{
			Id = id;
			DownloadUri = downloadUri;
			State = state;
			Worker = worker;
		}

		public string Id { get; private set; }

		public Uri DownloadUri { get; private set; }

		public DownloadState State { get; private set; }

		public IDownloadWorker Worker { get; private set; }
	}

	public class DownloadProgressChangedMessage
	{
		/// <summary>
		/// The arguments run progress, id, ready flag, whereas DownloadStateChangedMessage starts
		/// with the id.
		/// </summary>
		public DownloadProgressChangedMessage(int progressValue, string id, bool isReadyToPlay)
		{
			ProgressValue = progressValue;
			Id = id;
			IsReadyToPlay = isReadyToPlay;
		}

		public int ProgressValue { get; private set; }

		public string Id { get; private set; }

		public bool IsReadyToPlay { get; private set; }
	}

	public class PlayReadyHeaderMessage
	{
		/// <summary>
		/// RawHeader is kept by reference, so any later change the sender makes to that array is
		/// visible to receivers.
		/// </summary>
		public PlayReadyHeaderMessage(string id, Uri fileUri, string header, byte[] rawHeader)
		{
			Id = id;
			FileUri = fileUri;
			Header = header;
			RawHeader = rawHeader;
		}

		public string Id { get; private set; }

		public Uri FileUri { get; private set; }

		public string Header { get; private set; }

		public byte[] RawHeader { get; private set; }
	}

	public class PIFFAssetManagerProgress
	{
		/// <summary>
		/// App builds this message from the cache manager's DownloadProgressChanged event: the
		/// sender, cast to PIFFAssetManager, together with the event arguments.
		/// </summary>
		public PIFFAssetManagerProgress(PIFFAssetManager manager, PIFFDownloadProgressEventArgs progress)
		{
			Manager = manager;
			Progress = progress;
		}

		public PIFFAssetManager Manager { get; private set; }

		public PIFFDownloadProgressEventArgs Progress { get; private set; }
	}

	public class PIFFManifestProcessed
	{
		/// <summary>
		/// App builds this message from the cache manager's ManifestProcessed event; it carries
		/// only the sending manager.
		/// </summary>
		public PIFFManifestProcessed(PIFFAssetManager manager)
		{
			Manager = manager;
		}

		public PIFFAssetManager Manager { get; private set; }
	}
}
