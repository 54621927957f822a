/*
 * Starts the application when its Startup event fires. It registers the messenger and the service
 * implementations with the IoC container, routes localized text and cache-manager events through
 * the messenger, and starts network monitoring. It then loads configuration, the user and the
 * records strictly in that order, as one async task exposed as Started.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.MediaPlatform.EnhancedMovies.Cache;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Impl.Download;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.IO;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;
using Configuration = Silverlight_renroto.Core.Impl.Configuration.Configuration;

namespace Silverlight_renroto
{
	public class App : Application
	{
		public App()
		{
			Startup += OnStartup;
		}

		/// <summary>
		/// Any exception thrown during startup is stored in this task, since OnStartup does not
		/// await it.
		/// </summary>
		public Task Started { get; private set; }

		private void OnStartup(object sender, EventArgs e)
		{
			Started = StartAsync();
		}

		private async Task StartAsync()
		{
			IoC.Register<IMessenger>(Messenger.Default);
			IoC.Register<StorageManager, StorageManager>();
			IoC.Register<ConfigurationHelper, ConfigurationHelper>();
			IoC.Register<IConfiguration, Configuration>();
			IoC.Register<INetworkConnectivity, NetworkConnectivity>();
			IoC.Register<ISettingsManager, SettingsManager>();
			IoC.Register<IUserInfoManager, UserInfoManager>();
			IoC.Register<IUserWebService, UserWebService>();
			IoC.Register<IVideoWebService, VideoWebService>();
			IoC.Register<ITrackingWebService, TrackingWebService>();
			IoC.Register<IConfigurationWebService, ConfigurationWebService>();
			IoC.Register<IConfigurationManager, ConfigurationManager>();
			IoC.Register<ILicensesManager, LicensesManager>();
			IoC.Register<IDownloadService, DownloadService>();
			IoC.Register<IRecordedVideosManager, RecordedVideosManager>();
			IoC.Register<INotificationManager, NotificationManager>();
			IoC.Register<IPopupManager, PopupManager>();

			var messenger = IoC.Get<IMessenger>();
			// Entries are copied key by key, so keys the message lacks keep their text; {"a":"x"}
			// merged over {"a":"y","b":"z"} gives a=x, b=z.
			messenger.Register<LocalizedResourcesChangedMessage>(this, m =>
			{
				foreach (var text in m.Resources)
					TextResources.Instance.Resources[text.Key] = text.Value;
			});
			// The sender is cast, so an event raised by a sender that is not a PIFFAssetManager
			// throws InvalidCastException inside the handler.
			SmoothStreamingCacheManager.DownloadProgressChanged += (s, e) => messenger.Send(new PIFFAssetManagerProgress((PIFFAssetManager)s, e));
			SmoothStreamingCacheManager.ManifestProcessed += (s, e) => messenger.Send(new PIFFManifestProcessed((PIFFAssetManager)s));

			IoC.Get<INetworkConnectivity>().Start();
			var configurationManager = IoC.Get<IConfigurationManager>();
			configurationManager.LoadLocalConf();
			// The LoadConfigurationResult is discarded, so startup goes on to the user step even
			// after Failed or NetworkUnavailable.
			await configurationManager.LoadRemoteConfiguration();
			await IoC.Get<IUserInfoManager>().Initialize();
			await IoC.Get<IRecordedVideosManager>().LoadRecords();
		}
	}
}
