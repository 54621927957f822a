/*
 * Fetches a configuration object and a per-language localization stream from the API host through
 * the inherited Get helpers. Any failure becomes a null result, so callers test for null instead
 * of catching.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model.Api;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
	public class ConfigurationWebService : WebServiceBase, IConfigurationWebService
	{
		private readonly string configApiMethod = "config";
		private readonly string localizationApiMethod = "localization";

		public async Task<ConfigResponse> GetConfigurationFromApi()
		{
			try
			{
				return await Get<ConfigResponse>(new Uri(Configuration.ApiServiceHost + configApiMethod));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public async Task<Stream> GetLocalizationFromApi(string lang)
		{
			try
			{
				// The host string is joined with no separator added: for lang "fr" the request
				// goes to the host followed by "localization/fr".
				return await Get(new Uri(Configuration.ApiServiceHost + localizationApiMethod + "/" + lang));
			}
			catch
			{
				return null;
			}
		}
	}
}
