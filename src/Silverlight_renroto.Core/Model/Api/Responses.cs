/*
 * Shapes of API responses: plain holders with settable properties, some of which nest one response
 * inside another.
 */
using System;
using System.Collections.Generic;
using Silverlight_renroto.Core.Attributes;

namespace Silverlight_renroto.Core.Model.Api
{
	public class ConfigResponse
	{
		/// <summary>
		/// PlayerLogo and PrerollUrl carry [Mandatory]; PrerollRequired has no mark and defaults to
		/// false.
		/// </summary>
		[Mandatory]
		public Uri PlayerLogo { get; set; }

		[Mandatory]
		public Uri PrerollUrl { get; set; }

		public bool PrerollRequired { get; set; }
	}

	public class UserResponse
	{
		public string Username { get; set; }
	}

	public class LoginResponse
	{
		public string Token { get; set; }
	}

	public class DrmTokenResponse
	{
		public string Token { get; set; }
	}

	public class VideoResponse
	{
		public IList<VideoItem> Videos { get; set; }
	}

	public class CatalogResponse
	{
		/// <summary>
		/// The video list sits one level deeper here than in VideoResponse: Catalog.Videos.
		/// </summary>
		public VideoResponse Catalog { get; set; }
	}

	public class VideoLinksResponse
	{
		public IList<VideoLink> Videos { get; set; }
	}

	public class PlaylistsResponse
	{
		public IList<Playlist> Playlists { get; set; }
	}

	public class ErrorResponse
	{
		/// <summary>
		/// An error response wraps an ApiError that holds only a numeric code.
		/// </summary>
		public ApiError Error { get; set; }
	}

	public class ApiError
	{
		public int Code { get; set; }
	}
}
