using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Services;

using Silverlight_renroto.Core.Model.Api;

namespace Silverlight_renroto.Core.Services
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
                return await Get<UserResponse>(new Uri(this.Configuration.ApiServiceHost + UserInfosApiMethod), (IDictionary<string, object>)null, false);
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
                new KeyValuePair<string,string>(UserWebService.EmailParam, email),
                new KeyValuePair<string,string>(UserWebService.PasswordParam, password)
            };
            LoginResponse reponse = await Post<LoginResponse>(new Uri(this.Configuration.ApiServiceHost + UserWebService.LoginApiMethod), param, (IDictionary<string, object>)null, true);
            if (reponse != null)
            {
                return reponse.Token;
            }
            return string.Empty;
        }

        public async Task<bool> LogoutAsync(string token)
        {
            var param = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string,string>("x-auth-token", token)
            };
            try
            {
                await Post(new Uri(this.Configuration.ApiServiceHost + UserWebService.LogoutApiMethod), param, (IDictionary<string, object>)null, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
