/*
 * Holds the signed-in user's state in one UserAppInfo: token, email, volume, played video IDs and
 * the profile from the user web service. That object is saved as JSON in userInfo.dat, and a
 * separate video list goes to videosCollection.dat, both in the configured AppFolder under local
 * application data. The constructor loads both files. Property setters write only when the value
 * changes and then rewrite userInfo.dat; a new non-empty token also starts a background profile
 * fetch. Authenticate and Logout change this state and announce it with
 * AuthenticatedUserChangedMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Impl.Extensions;
using Silverlight_renroto.Core.IO;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Model.Api;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
    public class UserInfoManager : IUserInfoManager
    {
        private const string userInfoFileName = "userInfo.dat";
        private const string userVideosCollectionFileName = "videosCollection.dat";
        private readonly IConfiguration renrotoConfiguration;
        /// <summary>
        /// Separate from IsUserAuthenticated: it starts as whether a stored token exists and is
        /// then changed by Authenticate, Logout and the IsAuthenticationValid setter.
        /// </summary>
        private bool isAuthenticationValid;
        private UserAppInfo userAppInfo;

        public UserInfoManager()
        {
            renrotoConfiguration = IoC.Get<IConfiguration>();

            LoadUserInfo();
            LoadUserVideosCollection();
        }

        public string AuthenticationToken
        {
            get { return userAppInfo.LastAuthToken; }
            set
            {
                // The equality check avoids a save and a profile fetch when the same token is set
                // again.
                if (userAppInfo.LastAuthToken != value)
                {
                    userAppInfo.LastAuthToken = value;
                    SaveUserInfo();
                    // Runs after the save, in the background; an empty token starts no fetch.
                    RefreshUserInfos();
                }
            }
        }

        public string Email
        {
            get { return userAppInfo.Email; }
            set
            {
                if (userAppInfo.Email != value)
                {
                    userAppInfo.Email = value;
                    SaveUserInfo();
                }
            }
        }

        public bool IsAuthenticationValid
        {
            get { return isAuthenticationValid; }
            set
            {
                if (isAuthenticationValid != value)
                {
                    isAuthenticationValid = value;
                    // The message goes out only on an actual change; Authenticate and Logout set
                    // the field directly and send it themselves.
                    IoC.Get<IMessenger>().Send(new AuthenticatedUserChangedMessage(value));
                }
            }
        }

        public bool IsUserAuthenticated
        {
            get { return !string.IsNullOrEmpty(this.AuthenticationToken); }
        }

        public UserResponse UserInfos
        {
            get
            {
                return userAppInfo.UserInfos;
            }
            set
            {
                if (userAppInfo.UserInfos != value)
                {
                    userAppInfo.UserInfos = value;
                    SaveUserInfo();
                }
            }
        }

        public string Username
        {
            get { return userAppInfo.UserInfos?.Username; }
        }

        public double VolumeLevel
        {
            // Falls back to 0.5 when no volume was stored, which matches the default written for
            // new user info.
            get { return userAppInfo.VolumeLevel ?? 0.5d; }
            set
            {
                if (userAppInfo.VolumeLevel != value)
                {
                    userAppInfo.VolumeLevel = value;
                    SaveUserInfo();
                }
            }
        }

        public VideoItem[] UserVideos { get; set; }

        public void AddContentToPlayedVideos(string id)
        {
            // The list is created here because stored or default user info may have none.
            if (userAppInfo.PlayedVideosIds == null)
            {
                userAppInfo.PlayedVideosIds = new List<string>();
            }

            // Duplicates are ignored, and the file is rewritten only when an ID is actually added.
            if (!this.HasPlayedVideo(id))
            {
                userAppInfo.PlayedVideosIds.Add(id);
                SaveUserInfo();
            }
        }

        public async Task<bool> Authenticate(string email, string password)
        {
            try
            {
                // The email is stored and saved before the login call, so it remains even when
                // login fails.
                Email = email;

                // A changed, non-empty token is saved, and the setter also starts a background
                // profile fetch through RefreshUserInfos.
                AuthenticationToken = await IoC.Get<IUserWebService>().LoginAsync(email, password);

                if (!string.IsNullOrEmpty(this.AuthenticationToken))
                {
                    // The field is set instead of the property, so the change message goes out
                    // only after the profile refresh has been awaited.
                    this.isAuthenticationValid = true;
                    await this.RefreshUserInfosAsync();
                    IoC.Get<IMessenger>().Send(new AuthenticatedUserChangedMessage(true));
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Reached for an empty token and for any exception, whether from the login call or the
            // profile refresh, after the email and token may already have been saved.
            return false;
        }

        public bool HasPlayedVideo(string id)
        {
            if (userAppInfo.PlayedVideosIds == null)
            {
                return false;
            }

            return userAppInfo.PlayedVideosIds.Contains(id);
        }

        public void LoadUserVideosCollection()
        {
            var userVideosCollectionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                        renrotoConfiguration.AppFolder,
                                                        userVideosCollectionFileName);

            // A missing file leaves UserVideos null, while an unreadable one gives an empty array.
            // Null therefore means no file, and an empty array means a file that could not be
            // read.
            if (File.Exists(userVideosCollectionPath))
            {
                using (var fileStream = File.Open(userVideosCollectionPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    try
                    {
                        UserVideos = fileStream.ReadFromJson<VideoItem[]>();
                    }
                    catch (Exception)
                    {
                        UserVideos = new VideoItem[0];
                    }
                }
            }
            else
            {
                UserVideos = null;
            }
        }

        public async Task Initialize()
        {
            // Fetches the profile only when a token is stored and no profile is cached.
            if (this.IsUserAuthenticated && userAppInfo.UserInfos == null)
            {
                await this.RefreshUserInfosAsync();
            }
        }

        public async Task Logout()
        {
            // The token is kept before clearing because the server logout needs it. Setting the
            // property to empty saves the file and starts no fetch.
            var token = this.AuthenticationToken;
            this.AuthenticationToken = string.Empty;
            this.Email = string.Empty;
            this.UserInfos = null;
            this.UserVideos = null;
            // Set through the field, so AuthenticatedUserChangedMessage(false) below is sent
            // exactly once.
            this.isAuthenticationValid = false;
            this.RemoveUserVideosCollection();

            // Sent before the server call, so local state is already cleared and announced even if
            // LogoutAsync is slow or throws.
            IoC.Get<IMessenger>().Send(new AuthenticatedUserChangedMessage(false));

            await IoC.Get<IUserWebService>().LogoutAsync(token);
        }

        public void SaveUserVideosCollection(IList<VideoItem> videos)
        {
            var configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                        renrotoConfiguration.AppFolder);
            // The folder may not exist yet if nothing has been saved before.
            if (!Directory.Exists(configFolder))
            {
                Directory.CreateDirectory(configFolder);
            }

            var userVideosCollectionPath = Path.Combine(configFolder, userVideosCollectionFileName);

            using (var fileStream = File.Open(userVideosCollectionPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                fileStream.WriteAsJson(videos.ToArray());
            }

            // The in-memory copy is updated only after the write succeeds; an exception during the
            // write leaves the old value.
            UserVideos = videos.ToArray();
        }

        private void RemoveUserVideosCollection()
        {
            // Any failure to delete is swallowed, so Logout continues.
            try
            {
                var userVideosCollectionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                            renrotoConfiguration.AppFolder,
                                                            userVideosCollectionFileName);

                if (File.Exists(userVideosCollectionPath))
                {
                    File.Delete(userVideosCollectionPath);
                }
            }
            catch
            {
            }
        }

        private UserAppInfo GenerateDefaultUserInfo()
        {
            return new UserAppInfo()
            {
                VolumeLevel = 0.5d,
                DeviceDetails = GetDeviceDetails(),
            };
        }

        private string GetDeviceDetails()
        {
            // Maps the runtime platform to a short name, using "Other" for any unlisted value, and
            // appends today's date as eight yyyyMMdd digits, e.g. "Windows " followed by the date.
            var platform = Environment.OSVersion.Platform;
            var platformName = "Other";

            switch (platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    platformName = "Windows";
                    break;
                case PlatformID.Unix:
                    platformName = "Linux";
                    break;
                case PlatformID.MacOSX:
                    platformName = "MacOS";
                    break;
            }

            return $"{platformName} {DateTime.Today.ToString("yyyyMMdd")}";
        }

        private void LoadUserInfo()
        {
            var userInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                                      renrotoConfiguration.AppFolder,
                                                                      userInfoFileName);
            // Without a file the defaults are used and isAuthenticationValid stays false, since
            // the defaults hold no token.
            if (!File.Exists(userInfoPath))
            {
                this.userAppInfo = GenerateDefaultUserInfo();
                return;
            }

            UserAppInfo userInfo = null;
            using (var fileStream = File.Open(userInfoPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                try
                {
                    userInfo = fileStream.ReadFromJson<UserAppInfo>();
                }
                catch
                {
                }
            }

            // A file that fails to parse or reads as null also yields defaults.
            this.userAppInfo = userInfo ?? GenerateDefaultUserInfo();
            this.isAuthenticationValid = this.IsUserAuthenticated;
        }

        private void RefreshUserInfos()
        {
            if (!string.IsNullOrEmpty(this.AuthenticationToken))
            {
                // The task is not awaited, so exceptions from the fetch do not reach the caller.
                TaskEx.Run(async () => await this.RefreshUserInfosAsync());
            }
        }

        private async Task RefreshUserInfosAsync()
        {
            var userInfos = await IoC.Get<IUserWebService>().GetUserInfos();

            // A null profile is ignored, and the cached one is kept.
            if (userInfos != null)
            {
                // The assignment is marshalled to the UI thread, since this may run on a
                // background task; the UserInfos setter then saves the file.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    this.UserInfos = userInfos;
                });
            }
        }

        private void SaveUserInfo()
        {
            // With no configured AppFolder nothing is written, so changes live only in memory.
            if (string.IsNullOrEmpty(this.renrotoConfiguration?.AppFolder))
            {
                return;
            }

            var configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                        renrotoConfiguration.AppFolder);
            if (!Directory.Exists(configFolder))
            {
                Directory.CreateDirectory(configFolder);
            }

            var userInfoPath = Path.Combine(configFolder, userInfoFileName);

            using (var fileStream = File.Open(userInfoPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                fileStream.WriteAsJson(this.userAppInfo);
            }
        }
    }
}
