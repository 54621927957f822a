/*
 * Keeps the application's settings as one Settings object, stored as JSON in settings.dat under
 * the local application data folder, inside the configured AppFolder or "RENROTO" when none is
 * set. Reads go through the lazily loaded CurrentSettings. Each public setter changes that object
 * and then rewrites the whole file through StorageManager. Changing VideoStoreRoot also broadcasts
 * VideoStoreChanged. A missing or unreadable file falls back to defaults, which reach disk only
 * when a setter or DeviceId first saves.
 */
using System;
using System.IO;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Impl.Extensions;
using Silverlight_renroto.Core.IO;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
    public class SettingsManager : ISettingsManager
    {
        private const string SETTINGS_FILE_NAME = "settings.dat";
        private readonly string settingsFilePath;
        private Settings currentSettings;
        private IConfiguration configuration;

        private Uri lastPrerollUri;

        public SettingsManager()
        {
            this.configuration = IoC.Get<IConfiguration>();
            // The path is fixed at construction; a null configuration or a null AppFolder falls
            // back to the "RENROTO" folder name.
            settingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), this.configuration?.AppFolder ?? "RENROTO", SETTINGS_FILE_NAME);

            LoadSettings();
        }

        private Settings CurrentSettings
        {
            // Loads on first access and then caches, so every read and write uses the same
            // instance that SaveSettings serializes.
            get { return currentSettings ?? (currentSettings = LoadSettings()); }
        }

        public string VideoStoreRoot
        {
            get { return CurrentSettings.VideoStoreRoot; }
            set
            {
                CurrentSettings.VideoStoreRoot = value;
                SaveSettings();
                // Sent after saving, so receivers that read VideoStoreRoot from this manager get
                // the new value.
                IoC.Get<IMessenger>().Send(new VideoStoreChanged());
            }
        }

        public bool DisplayNotifications
        {
            get { return CurrentSettings.DisplayNotifications; }
            set
            {
                CurrentSettings.DisplayNotifications = value;
                SaveSettings();
            }
        }

        public Uri LastPrerollUri
        {
            get { return CurrentSettings.LastPrerollUri; }
            set
            {
                CurrentSettings.LastPrerollUri = value;
                SaveSettings();
            }
        }

        public string DeviceId
        {
            get
            {
                // The ID is created once, on first read, and saved so it stays the same across
                // runs.
                if (!CurrentSettings.DeviceId.HasValue)
                {
                    CurrentSettings.DeviceId = Guid.NewGuid();
                    SaveSettings();
                }
                // A Guid is 16 bytes, so the result is always 24 Base64 characters ending in "==".
                return Convert.ToBase64String(CurrentSettings.DeviceId.Value.ToByteArray());
            }
        }

        private Settings GenerateDefaultSettings()
        {
            return new Settings()
            {
                VideoStoreRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), this.configuration?.AppFolder ?? "RENROTO"),
                DisplayNotifications = true,
            };
        }

        private Settings LoadSettings()
        {
            Settings result = null;

            // A missing file or a null read yields defaults through the final fallback, and a file
            // that fails to parse is replaced by defaults inside the callback.
            if (IoC.Get<StorageManager>().FileExists(settingsFilePath))
            {
                result = IoC.Get<StorageManager>().OpenFileAndGet(settingsFilePath, FileMode.Open, file =>
                {
                    try
                    {
                        return file.ReadFromJson<Settings>();
                    }
                    catch
                    {
                        return GenerateDefaultSettings();
                    }
                });
            }

            return result ?? GenerateDefaultSettings();
        }

        public string Version
        {
            get
            {
                try
                {
                    var currentAssemblyVersion = System.Windows.Application.Current.GetType().Assembly.ToString();

                    return currentAssemblyVersion.Split(',')[1].Split('=')[1];
                }
                catch { }

                return string.Empty;
            }
        }

        private void SaveSettings()
        {
            // Truncate empties an existing file before writing, so a shorter JSON text leaves no
            // old bytes behind. OpenOrCreate is used when no file exists, because Truncate
            // requires one.
            IoC.Get<StorageManager>().OpenFileAndDo(settingsFilePath, IoC.Get<StorageManager>().FileExists(settingsFilePath) ? FileMode.Truncate : FileMode.OpenOrCreate, (file) =>
                                                                                                                                                                       {
                                                                                                                                                                           file.WriteAsJson(CurrentSettings);
                                                                                                                                                                       });
        }
    }
}
