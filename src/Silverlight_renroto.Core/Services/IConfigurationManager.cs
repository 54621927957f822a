/*
 * Contract for loading local and remote configuration, exposing the API configuration and a stored
 * preroll stream. App discards the remote result.
 */
using System.IO;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model.Api;

namespace Silverlight_renroto.Core.Services
{
	public enum LoadConfigurationResult
	{
		OK,
		Failed,
		NetworkUnavailable
	}

	public interface IConfigurationManager
	{
		ConfigResponse ApiConfiguration { get; }

		Task<Stream> GetStoredPreroll();

		void LoadLocalConf();

		Task<LoadConfigurationResult> LoadRemoteConfiguration();
	}
}
