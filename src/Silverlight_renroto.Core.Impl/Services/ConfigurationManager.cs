/*
 * Builds the app's server configuration by merging an embedded JSON default, a copy saved on disk
 * and a fresh copy fetched from the API, and broadcasts every change through the messenger on the
 * UI thread. LoadLocalConf is expected to run first, because it sets ApiConfiguration, which the
 * preroll check reads. LoadRemoteConfiguration then waits for an internet check, refreshes
 * localized text, merges and saves the API result, and starts the logo and preroll downloads
 * without awaiting them. Logo bytes are handed to ConfigurationHelper. The preroll file is written
 * to the app folder under local application data, and the URL of the last downloaded preroll is
 * kept in ISettingsManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using Newtonsoft.Json;
using Silverlight_renroto.Core.Attributes;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Impl.Extensions;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model.Api;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
    public class ConfigurationManager : IConfigurationManager
    {
        private const string configFilename = "srvconfig.dat";
        private const string logoFilename = "logo.dat";
        private const string prerollFilename = "preroll";
        private readonly string configFileFolderPath;
        private readonly IConfigurationWebService configurationWebService;
        private readonly IMessenger messengerService;
        private readonly INetworkConnectivity networkService;
        private ConfigResponse apiConfiguration;
        private readonly string prerollFullPath;
        /// <summary>
        /// Caches one preroll download so that concurrent callers share it. The field is never
        /// cleared, so at most one download runs per instance of this class.
        /// </summary>
        private Task storedPrerollTask;

        public ConfigurationManager()
        {
            networkService = IoC.Get<INetworkConnectivity>();
            configurationWebService = IoC.Get<IConfigurationWebService>();
            messengerService = IoC.Get<IMessenger>();
            configFileFolderPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             IoC.Get<IConfiguration>().AppFolder);
            prerollFullPath = Path.Combine(configFileFolderPath, prerollFilename);
        }

        public ConfigResponse ApiConfiguration
        {
            get { return apiConfiguration; }
            // Every assignment sends ApiConfigurationChangedMessage, marshalled to the UI thread
            // because LoadRemoteConfiguration assigns from a thread-pool task.
            private set
            {
                apiConfiguration = value;
                DispatcherHelper.CheckBeginInvokeOnUI(() => messengerService.Send(new ApiConfigurationChangedMessage()));
            }
        }

        /// <summary>
        /// Any failure while downloading or opening the file yields an empty stream instead of an
        /// exception, so callers see zero length when no preroll is available.
        /// </summary>
        public async Task<Stream> GetStoredPreroll()
        {
            try
            {
                await SavePrerollIfNeededAsync();
                return File.OpenRead(prerollFullPath);
            }
            catch
            {
                return new MemoryStream();
            }
        }

        public void LoadLocalConf()
        {
            LoadLocalLogo();
            // The embedded configuration is the base. Values from the saved file replace it,
            // except Mandatory properties the file leaves at their default.
            ApiConfiguration = MergeConfigs(GetEmbeddedConfiguration(), GetSavedConfiguration());
        }

        public Task<LoadConfigurationResult> LoadRemoteConfiguration()
        {
            // Runs on the thread pool. It returns NetworkUnavailable when the check fails, Failed
            // when the API returns null, and OK otherwise.
            return TaskEx.Run(async () =>
                {
                    var internetConnectionAvailable = await networkService.WaitNextInternetCheck();

                    if (internetConnectionAvailable)
                    {
                        await LoadLocalizedResources();
                        var apiConf = await configurationWebService.GetConfigurationFromApi();

                        if (apiConf != null)
                        {
                            // Merging with the current value keeps Mandatory fields the API left
                            // empty. Only the raw apiConf is saved, though, and the next
                            // LoadLocalConf fills those fields again from the embedded
                            // configuration.
                            ApiConfiguration = MergeConfigs(ApiConfiguration, apiConf);
                            SaveLocalConfiguration(apiConf);

                            // These tasks are not awaited, so OK can be returned before the logo
                            // and preroll are stored, and their exceptions are not observed here.
                            TaskEx.Run(() => SaveAppLogo(apiConf));
                            TaskEx.Run(() => SavePrerollIfNeededAsync());

                            return LoadConfigurationResult.OK;
                        }
                        return LoadConfigurationResult.Failed;
                    }
                    return LoadConfigurationResult.NetworkUnavailable;
                });
        }

        /// <summary>
        /// Compares against a freshly created instance for value types (0 for int, false for bool)
        /// and against null for reference types, so an empty string counts as set.
        /// </summary>
        private static bool IsDefaultValue(object o, Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type).Equals(o);
            }

            return o == null;
        }

        /// <summary>
        /// If either side is null the other is returned, so two nulls give null. Otherwise a new
        /// object receives each writable property from recentConf, and only Mandatory properties
        /// whose recent value is default fall back to oldConf. For example, a Mandatory int that is
        /// 0 in recent and 5 in old becomes 5, while a non-mandatory one stays 0.
        /// </summary>
        private static ConfigResponse MergeConfigs(ConfigResponse oldConf, ConfigResponse recentConf)
        {
            if (oldConf == null)
                return recentConf;

            if (recentConf == null)
                return oldConf;

            var result = new ConfigResponse();

            var writableProps = typeof (ConfigResponse).GetProperties().Where(p => p.CanWrite);

            foreach (var propInfo in writableProps)
            {
                var val = propInfo.GetValue(recentConf, null);

                if (propInfo.GetCustomAttributes(typeof (MandatoryAttribute), false).Any() && IsDefaultValue(val, propInfo.PropertyType))
                    val = propInfo.GetValue(oldConf, null);

                propInfo.SetValue(result, val, null);
            }

            return result;
        }

        private ConfigResponse GetEmbeddedConfiguration()
        {
            var resStream = Application.GetResourceStream(new Uri("/Silverlight_renroto.Core.Impl;component/Configuration/EmbeddedConfiguration.json", UriKind.Relative));

            return resStream.Stream.ReadFromJson<ConfigResponse>();
        }

        private ConfigResponse GetSavedConfiguration()
        {
            var configFullPath = Path.Combine(configFileFolderPath, configFilename);

            // An empty file or unparsable JSON gives null, which MergeConfigs treats as absent, so
            // the embedded configuration stands alone.
            if (File.Exists(configFullPath))
                using (Stream file = File.Open(configFullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    try
                    {
                        if (file.Length != 0)
                            return file.ReadFromJson<ConfigResponse>();
                    }
                    catch
                    {
                    }
                }

            return null;
        }

        /// <summary>
        /// Errors from the request or from parsing are swallowed. The message is posted to the UI
        /// dispatcher only when the dictionary has entries.
        /// </summary>
        private async Task LoadLocalizedResources()
        {
            try
            {
                var stream = await configurationWebService.GetLocalizationFromApi(TextResources.Lang);
                var apiDict = TextResources.LoadInitialLocalizedResourcesFromStreamAsync(stream);
                if (apiDict?.Count > 0)
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        messengerService.Send(new LocalizedResourcesChangedMessage(apiDict)));
            }
            catch (Exception)
            {
            }
        }

        private void LoadLocalLogo()
        {
            var logoFullPath = Path.Combine(configFileFolderPath, logoFilename);


            // A previously downloaded logo takes precedence over the PNG compiled into the
            // assembly.
            if (File.Exists(logoFullPath))
                IoC.Get<ConfigurationHelper>().LogoBytes = File.ReadAllBytes(logoFullPath);
            else
                using (var reader = new BinaryReader(Application.GetResourceStream(new Uri("/Silverlight_renroto.Core.Impl;component/Configuration/EmbeddedLogo.png", UriKind.Relative)).Stream))
                    IoC.Get<ConfigurationHelper>().LogoBytes = reader.ReadBytes((int) reader.BaseStream.Length);
        }

        /// <summary>
        /// There is no try/catch here, so download or write errors fault the task that
        /// LoadRemoteConfiguration discards.
        /// </summary>
        private async Task SaveAppLogo(ConfigResponse apiConf)
        {
            if (apiConf.PlayerLogo != null)
            {
                var webClient = new WebClient();

                var stream = await webClient.OpenReadTaskAsync(apiConf.PlayerLogo);

                var tempStream = new MemoryStream();
                await stream.CopyToAsync(tempStream);
                var logoBytes = tempStream.ToArray();

                File.WriteAllBytes(Path.Combine(configFileFolderPath, logoFilename), logoBytes);
                IoC.Get<ConfigurationHelper>().LogoBytes = logoBytes;
            }
        }

        private void SaveLocalConfiguration(ConfigResponse apiConf)
        {
            try
            {
                if (apiConf == null)
                    return;

                if (!Directory.Exists(configFileFolderPath))
                    Directory.CreateDirectory(configFileFolderPath);
                // FileMode.Create truncates the previous file, so the saved copy always holds
                // exactly the latest API response.
                using (var configFile = File.Open(Path.Combine(configFileFolderPath, configFilename), FileMode.Create, FileAccess.ReadWrite))
                {
                    configFile.WriteAsJson(apiConf);
                }
            }
            catch
            {
            }
        }

        private Task SavePrerollIfNeededAsync()
        {
            var lastPrerollUri = IoC.Get<ISettingsManager>().LastPrerollUri;

            // Downloads when no preroll file exists, or when a preroll is required and its URL
            // differs from the one recorded after the last successful download. When the file
            // exists, ApiConfiguration must already be set.
            if (!File.Exists(prerollFullPath) ||
                (ApiConfiguration.PrerollRequired && lastPrerollUri != ApiConfiguration.PrerollUrl))
            {
                if (storedPrerollTask == null)
                    storedPrerollTask = SavePrerollInternalAsync();
                return storedPrerollTask;
            }
            
            // Returns an already finishing task so callers can await uniformly when nothing needs
            // downloading.
            return TaskEx.Run(() => { });
        }
        
        private async Task SavePrerollInternalAsync()
        {
            try
            {
                var webClient = new WebClient();
                var newUri = ApiConfiguration.PrerollUrl;
                var stream = await webClient.OpenReadTaskAsync(newUri);
                // OpenOrCreate keeps the old bytes, so SetLength trims any leftover tail. For
                // example, a 1000-byte old file overwritten with 600 bytes ends at length 600.
                using (var fileStream = File.Open(prerollFullPath, FileMode.OpenOrCreate))
                {
                    await stream.CopyToAsync(fileStream);
                    fileStream.SetLength(fileStream.Position);
                }
                // The URL is recorded only after the copy completes. A failed download leaves the
                // old URL, so the check above asks for the download again in a later instance.
                IoC.Get<ISettingsManager>().LastPrerollUri = newUri;
            }
            catch (Exception)
            {
            }
        }
    }
}
