/*
 * Wraps the remote API's user endpoints: fetching user info, logging in with email and password,
 * and logging out with a token. Each call builds its URI by appending a method name to the
 * configured API host and hands the request to the inherited Get or Post helpers. GetUserInfos and
 * LogoutAsync catch any exception and report failure as null or false, while LoginAsync lets
 * exceptions from Post propagate.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Silverlight_renroto.Core.Services;

using Silverlight_renroto.Core.Model.Api;

namespace Silverlight_renroto.Core.Impl.Services
{
    public class UserWebService : WebServiceBase, IUserWebService
    {
        private const string EmailParam = "x-auth-user";
        private const string LoginApiMethod = "login";
        private const string LogoutApiMethod = "logout";
        private const string PasswordParam = "x-auth-key";
        private const string UserInfosApiMethod = "user";

        public async Task<UserResponse> GetUserInfos()
        {
            try
            {
                // The host and method name are joined with no separator added, so the host value
                // must supply the trailing slash itself.
                return await Get<UserResponse>(new Uri(this.Configuration.ApiServiceHost + UserInfosApiMethod), null, false);
            }
            catch
            {
                return null;
            }
        }

        public async Task<string> LoginAsync(string email, string password)
        {
            var param = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string,string>(EmailParam, email),
                new KeyValuePair<string,string>(PasswordParam, password)
            };
            LoginResponse response = await Post<LoginResponse>(new Uri(this.Configuration.ApiServiceHost + LoginApiMethod), param, null, true);
            if (response != null)
            {
                return response.Token;
            }
            // A null response becomes an empty string rather than null, so callers detect a failed
            // login by testing for empty.
            return string.Empty;
        }

        public async Task<bool> LogoutAsync(string token)
        {
            var param = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string,string>(TokenParam, token)
            };
            try
            {
                await Post(new Uri(this.Configuration.ApiServiceHost + LogoutApiMethod), param, null, true);
                // True only means Post did not throw; the response content is not checked.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
