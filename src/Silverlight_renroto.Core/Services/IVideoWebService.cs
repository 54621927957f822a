/*
 * Contract for API calls that fetch catalog and user videos, suggestions, playlists and the last
 * played video. It also fetches a DRM token for a content id and DRM kind.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Services
{
	public interface IVideoWebService
	{
		Task<string> GetDrmTokenForVideoAsync(string contentId, DrmType drmType);

		Task<VideoItem> GetLastPlayedVideo();

		Task<IList<Playlist>> GetUserPlaylistsAsync();

		Task<VideoItem> GetUserVideoAsync(string contentId);

		Task<IList<VideoLink>> GetSuggestionsAsync(string contentId);

		Task<IList<VideoItem>> GetUserVideosAsync();

		Task<VideoItem> GetVideoFromCatalogAsync(string contentId);

		Task<IList<VideoItem>> GetVideosFromCatalogAsync();
	}
}
