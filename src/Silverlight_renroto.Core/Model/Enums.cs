/*
 * Enumerations for download state and type, video quality, notification kind, DRM kind and player
 * ping events.
 */
namespace Silverlight_renroto.Core.Model
{
	public enum DownloadState
	{
		Stopped,
		Starting,
		Waiting,
		Paused,
		Active,
		/// <summary>
		/// An alias shares its value with the member above it, so Downloading is Active (4) and
		/// Free is Canceled (8). Because aliased names are the same value, a switch cannot list
		/// both names as separate cases.
		/// </summary>
		Downloading = Active,
		PausedNoConnection,
		HasNoConnection = PausedNoConnection,
		Done,
		Finished = Done,
		Completed = Done,
		Error,
		Failed = Error,
		FileNotFound = Error,
		Canceled,
		Cancelled = Canceled,
		Free = Canceled
	}

	public enum DownloadType
	{
		SmoothDownload,
		ManifestDownload = SmoothDownload,
		Video,
		FileDownload = Video,
		Track
	}

	public enum VideoQuality
	{
		Auto
	}

	public enum NotificationType
	{
		DownloadStarted,
		DownloadReadyToPlay,
		DownloadFinished
	}

	public enum DrmType
	{
		PlayReady,
		Download
	}

	public enum PlayerPingType
	{
		Start,
		Pause,
		Unpause,
		Stop,
		Seek
	}
}
