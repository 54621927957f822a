/*
 * Contract for the signed-in user's state: token, email, validity, profile, volume, owned videos
 * and played video ids. It also covers authenticate, logout and initialize. App awaits Initialize
 * after the remote configuration load and before records are loaded.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Model.Api;

namespace Silverlight_renroto.Core.Services
{
	public interface IUserInfoManager
	{
		string AuthenticationToken { get; set; }

		string Email { get; set; }

		bool IsAuthenticationValid { get; set; }

		bool IsUserAuthenticated { get; }

		UserResponse UserInfos { get; set; }

		string Username { get; }

		double VolumeLevel { get; set; }

		VideoItem[] UserVideos { get; set; }

		void AddContentToPlayedVideos(string id);

		Task<bool> Authenticate(string email, string password);

		bool HasPlayedVideo(string id);

		void LoadUserVideosCollection();

		Task Initialize();

		Task Logout();

		void SaveUserVideosCollection(IList<VideoItem> videos);
	}
}
