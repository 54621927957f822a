using System.IO;
using System.Net;
using System.Threading.Tasks;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class AccountTests
	{
		private readonly AppFixture app;

		public AccountTests(AppFixture app)
		{
			this.app = app;
		}

		/// <summary>
		/// Public and static so other tests can sign in the same way; the call runs on the UI
		/// dispatcher, and the returned task ends with Authenticate's result or its exception.
		/// </summary>
		public static Task<bool> SignIn(string email = "anna@videoshop.example", string password = "open-sesame")
		{
			return AppFixture.OnUi(() => IoC.Get<IUserInfoManager>().Authenticate(email, password));
		}

		[Fact]
		public async Task SignInFetchesUserInfosAndSignOutEndsTheToken()
		{
			var user = IoC.Get<IUserInfoManager>();
			Assert.False(await SignIn(password: "wrong"));
			Assert.False(user.IsUserAuthenticated);

			Assert.True(await SignIn());
			Assert.True(user.IsAuthenticationValid);
			Assert.Equal("Anna", user.UserInfos.Username);
			Assert.Equal("Anna", user.Username);
			Assert.Equal("anna@videoshop.example", user.Email);
			// The token is kept before logging out so the server can be asked about it afterwards.
			var token = user.AuthenticationToken;
			// A list is saved first so that the load after logout can show the saved list is no
			// longer returned.
			user.SaveUserVideosCollection(new[] { new VideoItem { Id = "v1" } });

			await AppFixture.OnUi(() => user.Logout());

			Assert.False(user.IsUserAuthenticated);
			Assert.False(user.IsAuthenticationValid);
			Assert.Null(user.UserInfos);
			Assert.Null(user.UserVideos);
			user.LoadUserVideosCollection();
			Assert.Null(user.UserVideos);
			// This goes straight to the server rather than through the App, so the 401 shows that
			// the server itself dropped the token, not just the App's copy.
			var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, app.ServerUri + "api/player/1.0/user");
			request.Headers.Add("x-auth-token", token);
			Assert.Equal(HttpStatusCode.Unauthorized, (await app.Http.SendAsync(request)).StatusCode);
		}
	}
}
