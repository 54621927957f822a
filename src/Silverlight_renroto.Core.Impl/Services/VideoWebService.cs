/*
 * Wraps the video back end's REST endpoints: each method builds a URI from
 * Configuration.ApiServiceHost plus a path constant, calls the inherited Get<T> and unwraps the
 * needed item or list. Token, last-played and user-video calls catch failures and return an empty
 * string, null or empty list. The playlist, suggestion and catalog calls let exceptions reach the
 * caller. A WebException from the user video listing goes to TryExtractUnauthorizedError, which
 * may broadcast a TooMuchDevicesMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Impl.Extensions;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Model.Api;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
	public class VideoWebService : WebServiceBase, IVideoWebService
	{
		#region Constants

		private const string DeviceIdKey = "device_id";
		private const string XMessageKeyHeader = "X-Message";

		private const string CatalogApiMethod = "catalog";
		private const string CatalogDetailApiMethod = "catalog/video/";
		private const string CurrentApiMethod = "current";
		private const string PlaylistsApiMethod = "playlists";
		private const string VideoApiMethod = "videos";
		private const string SuggestedApiMethod = "suggested";

		#endregion

		#region Methods

		public async Task<string> GetDrmTokenForVideoAsync(string contentId, DrmType drmType)
		{
			try
			{
				// Only DrmType.Download selects "download" and any other value means "streaming",
				// so contentId "42" with streaming requests videos/42/token/streaming.
				string token = drmType == DrmType.Download ? "download" : "streaming";

				var tokenResponse =
					await Get<DrmTokenResponse>(new Uri(Configuration.ApiServiceHost + VideoApiMethod + "/" + contentId + "/token/" + token));

				// Callers get an empty string, never null, both for a missing token and for any
				// failure.
				return tokenResponse?.Token ?? string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

		public async Task<VideoItem> GetLastPlayedVideo()
		{
			try
			{
				return await Get<VideoItem>(new Uri(Configuration.ApiServiceHost + VideoApiMethod + "/" + CurrentApiMethod));
			}
			catch
			{
				return null;
			}
		}

		public async Task<IList<Playlist>> GetUserPlaylistsAsync()
		{
			var response = await Get<PlaylistsResponse>(new Uri(Configuration.ApiServiceHost + PlaylistsApiMethod));
			// Playlists with Id 0 or below are dropped; a null response or playlist list yields
			// null rather than an empty list.
			return response?.Playlists?.Where(p => p.Id > 0).ToList();
		}

		public async Task<VideoItem> GetUserVideoAsync(string contentId)
		{
			// Searches the device-scoped list; no match, or the empty list returned after a
			// failure, gives null.
			return (await GetUserVideosAsync())?.FirstOrDefault(v => v.Id == contentId);			
		}

		public async Task<IList<VideoLink>> GetSuggestionsAsync(string contentId)
		{
			var videosResponse = await Get<VideoLinksResponse>(new Uri(Configuration.ApiServiceHost + VideoApiMethod + "/" + contentId + "/" + SuggestedApiMethod));
			return videosResponse?.Videos;
		}

		public async Task<IList<VideoItem>> GetUserVideosAsync()
		{
			try
			{
				var response = await
					Get<VideoResponse>(new Uri(Configuration.ApiServiceHost + VideoApiMethod),
									   new Dictionary<string, object> { { DeviceIdKey, IoC.Get<ISettingsManager>().DeviceId } }, true);

				return response?.Videos ?? new List<VideoItem>(0);
			}
			catch (System.Net.WebException ex)
			{
				// Only WebException is caught, so other exceptions propagate; after the error is
				// inspected the method still falls through to an empty list.
				TryExtractUnauthorizedError(ex.Response);
			}
			return new List<VideoItem>(0);
		}

		public async Task<VideoItem> GetVideoFromCatalogAsync(string contentId)
		{
			var response = await Get<CatalogResponse>(new Uri(Configuration.ApiServiceHost + CatalogDetailApiMethod + contentId));
			// Only the first video of the catalog detail response is used.
			return response?.Catalog?.Videos?.FirstOrDefault();
		}

		public async Task<IList<VideoItem>> GetVideosFromCatalogAsync()
		{
			var response = await Get<CatalogResponse>(new Uri(Configuration.ApiServiceHost + CatalogApiMethod));
			return response?.Catalog?.Videos;
		}

		#region Helpers

		/// <summary>
		/// The 401 path sends a message only when the X-Message header names a key with non-empty
		/// text in TextResources; any exception while reading the body is swallowed, so the caller
		/// still returns its empty list.
		/// </summary>
		private static void TryExtractUnauthorizedError(System.Net.WebResponse httpResp)
		{
			if (httpResp == null)
			{
				return;
			}
			try
			{
				var error = httpResp.GetResponseStream().ReadFromJson<ErrorResponse>();
				if (error?.Error?.Code == 401)
				{
					var messageKey = httpResp.Headers[XMessageKeyHeader];
					if (!string.IsNullOrEmpty(messageKey) && !string.IsNullOrEmpty(TextResources.Instance[messageKey]))
					{
						Messenger.Default.Send(new TooMuchDevicesMessage(messageKey));
					}
				}
			}
			catch
			{
			}
		}

		#endregion

		#endregion
	}
}
