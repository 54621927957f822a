/*
 * Checks that user data written through the shared IUserInfoManager persists: a fresh
 * UserInfoManager, as after a restart, reads back played videos, volume and the saved collection.
 */
using System.Linq;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class UserDataTests
	{
		/// <summary>
		/// The fixture is requested only so that the app is started; it is not kept.
		/// </summary>
		public UserDataTests(AppFixture app)
		{
		}

		[Fact]
		public void PlayedVideosVolumeAndVideosCollectionAreSavedAndReadBack()
		{
			var user = IoC.Get<IUserInfoManager>();
			user.AddContentToPlayedVideos("v2");
			user.VolumeLevel = 0.8;
			user.SaveUserVideosCollection(new[] { new VideoItem { Id = "v3" } });

			// A new instance has no in-memory state, so what it reports comes from storage.
			var restarted = new UserInfoManager();

			Assert.True(restarted.HasPlayedVideo("v2"));
			Assert.False(restarted.HasPlayedVideo("v1"));
			Assert.Equal(0.8, restarted.VolumeLevel);
			Assert.Equal(new[] { "v3" }, restarted.UserVideos.Select(v => v.Id));
		}
	}
}
