/*
 * Tests web service calls against the test server: catalogue, library, playlists, suggestions and
 * DRM tokens, the device limit, and user calls made after logout. The device-limit test uses raw
 * HTTP to fill the account's device slots before the app signs in. Messenger handlers are removed
 * in finally blocks.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class VideoWebServiceTests
	{
		private readonly AppFixture app;

		public VideoWebServiceTests(AppFixture app)
		{
			this.app = app;
		}

		[Fact]
		public async Task CatalogueLibraryPlaylistsSuggestionsAndDrmTokensComeFromTheServer()
		{
			var videos = IoC.Get<IVideoWebService>();
			Assert.True(await AccountTests.SignIn());

			var catalogue = await videos.GetVideosFromCatalogAsync();
			Assert.Equal(new[] { "v1", "v2", "v3", "v4", "v5", "v6" }, catalogue.Select(v => v.Id));
			var video = await videos.GetVideoFromCatalogAsync("v1");
			Assert.Equal("Blue Mountains", video.Title);
			Assert.Equal(new[] { "en", "fr" }, video.Versions[0].Subtitles.Select(s => s.Lang));
			Assert.Equal(6, (await videos.GetUserVideosAsync()).Count);
			Assert.Equal(app.ServerUri + "media/v3.ism/manifest", (await videos.GetUserVideoAsync("v3")).Versions[0].StreamingUri.ToString());
			Assert.Equal(new[] { 7, 9 }, (await videos.GetUserPlaylistsAsync()).Select(p => p.Id));
			Assert.Equal(new[] { "v2", "v3" }, (await videos.GetSuggestionsAsync("v1")).Select(v => v.Id));
			Assert.NotEmpty(await videos.GetDrmTokenForVideoAsync("v4", DrmType.Download));
			await AppFixture.Until(() => app.ServerOutput.Contains("token download v4 anna@videoshop.example"));
		}

		[Fact]
		public async Task ADevicePastTheLimitIsToldAndA401InvalidatesTheAuthentication()
		{
			var request = new HttpRequestMessage(HttpMethod.Post, app.ServerUri + "api/player/1.0/login");
			request.Headers.Add("x-auth-user", "ben@videoshop.example");
			request.Headers.Add("x-auth-key", "letmein");
			// Takes the value of the first string field in the login response: {"token":"abc"}
			// splits on quotes into "{", "token", ":", "abc", so index 3 is abc.
			var token = (await (await app.Http.SendAsync(request)).Content.ReadAsStringAsync()).Split('"')[3];
			// Listing videos under another device id registers that device, using up the account's
			// device limit.
			request = new HttpRequestMessage(HttpMethod.Get, app.ServerUri + "api/player/1.0/videos?device_id=another-device");
			request.Headers.Add("x-auth-token", token);
			(await app.Http.SendAsync(request)).EnsureSuccessStatusCode();
			TooMuchDevicesMessage told = null;
			IoC.Get<IMessenger>().Register<TooMuchDevicesMessage>(this, m => told = m);
			try
			{
				Assert.True(await AccountTests.SignIn("ben@videoshop.example", "letmein"));

				Assert.Empty(await IoC.Get<IVideoWebService>().GetUserVideosAsync());

				// told stays null if no message arrived, and ?. turns that into a failed
				// comparison rather than an exception.
				Assert.Equal("error_too_many_devices", told?.MessageKey);
				await AppFixture.Until(() => !IoC.Get<IUserInfoManager>().IsAuthenticationValid);
				// Cast to WebServiceBase to reach Get; with rethrow set, an unreachable address
				// surfaces as a WebException.
				await Assert.ThrowsAsync<WebException>(() => ((WebServiceBase)IoC.Get<IVideoWebService>()).Get(new Uri("http://127.0.0.1:1/"), rethrow: true));
			}
			finally
			{
				IoC.Get<IMessenger>().Unregister(this);
			}
		}

		[Fact]
		public async Task UserCallsWithoutATokenGetNothingAndInvalidateTheAuthentication()
		{
			var user = IoC.Get<IUserInfoManager>();
			Assert.True(await AccountTests.SignIn());
			// Logout runs on the UI thread and leaves the service calls below without a token.
			await AppFixture.OnUi(() => user.Logout());

			// Without a token, playlists and the last played video come back null while user
			// videos come back empty.
			Assert.Null(await IoC.Get<IVideoWebService>().GetUserPlaylistsAsync());
			Assert.Empty(await IoC.Get<IVideoWebService>().GetUserVideosAsync());
			Assert.Null(await IoC.Get<IVideoWebService>().GetLastPlayedVideo());
			await AppFixture.Until(() => !user.IsAuthenticationValid);
		}
	}
}
