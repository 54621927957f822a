/*
 * Contract for logging in, logging out by token and fetching the user's profile.
 */
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model.Api;

namespace Silverlight_renroto.Core.Services
{
	public interface IUserWebService
	{
		Task<UserResponse> GetUserInfos();

		Task<string> LoginAsync(string email, string password);

		Task<bool> LogoutAsync(string token);
	}
}
