/*
 * Model of a video: its versions with streaming URIs and subtitles, its download state, quality
 * and progress, its dates, and an optional key id.
 */
using System;

namespace Silverlight_renroto.Core.Model
{
	public class VideoItem
	{
		public string Id { get; set; }

		public string Title { get; set; }

		public Uri PosterUrl { get; set; }

		public VideoVersion[] Versions { get; set; }

		public DownloadState State { get; set; }

		public VideoQuality Quality { get; set; }

		public int ProgressValue { get; set; }

		public bool IsReadyToPlay { get; set; }

		/// <summary>
		/// AddedDate is DateTime.MinValue until it is assigned; DateDownloaded and KID stay null
		/// until they are set.
		/// </summary>
		public DateTime AddedDate { get; set; }

		public DateTime? DateDownloaded { get; set; }

		public Guid? KID { get; set; }
	}

	public class VideoVersion
	{
		public Uri StreamingUri { get; set; }

		public Subtitle[] Subtitles { get; set; }
	}

	public class Subtitle
	{
		public string Lang { get; set; }

		public Uri Url { get; set; }
	}

	public class VideoLink
	{
		public string Id { get; set; }
	}

	/// <summary>
	/// Playlist ids are ints, while video and link ids are strings.
	/// </summary>
	public class Playlist
	{
		public int Id { get; set; }
	}
}
