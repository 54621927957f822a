/*
 * Contract for fetching the API configuration and the localization stream for a language.
 */
using System.IO;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model.Api;

namespace Silverlight_renroto.Core.Services
{
	public interface IConfigurationWebService
	{
		Task<ConfigResponse> GetConfigurationFromApi();

		Task<Stream> GetLocalizationFromApi(string lang);
	}
}
