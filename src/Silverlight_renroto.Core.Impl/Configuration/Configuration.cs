/*
 * Holds fixed application settings: the folder name and protocol come from constants, and the API
 * host can be overridden by the VIDEOSHOP_API_HOST environment variable.
 */
using NExtensions;
using Silverlight_renroto.Core.Configuration;

namespace Silverlight_renroto.Core.Impl.Configuration
{
    public class Configuration : IConfiguration
    {
        public Configuration()
        {
            AppFolder = appFolder;
            AppProtocol = appProtocol;
            // The constant is used only when the environment variable is unset; an empty but
            // defined variable still wins.
            ApiServiceHost = System.Environment.GetEnvironmentVariable("VIDEOSHOP_API_HOST") ?? apiServiceHost;
        }

        public string ApiServiceHost { get; private set; }
        public string AppFolder { get; private set; }

        public string AppProtocol { get; private set; }

        private const string apiServiceHost = "https://www.videoshop.example/api/player/1.0/";
        private const string appFolder = "videoshop";
        private const string appProtocol = "videoshop";
    }
}
