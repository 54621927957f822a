/*
 * Base class for HTTP services that send GET and form-encoded POST requests and hand back either
 * the raw response or a value produced by the ReadFromJson extension. Its configuration and
 * user-info manager are resolved from the IoC container when it is constructed. When a token is
 * present, it is added to each request together with the client-agent header. A 401 response
 * clears the user's authentication flag on the UI dispatcher. Most failures come back as null
 * rather than exceptions; only GET can rethrow a WebException, and only when asked to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Impl.Extensions;
using System.Threading.Tasks;
using NExtensions;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
    public abstract class WebServiceBase
    {
        #region Fields

        /// <summary>
        /// Header name under which the current authentication token is sent.
        /// </summary>
        protected const string TokenParam = "x-auth-token";

        /// <summary>
        /// Resolved once in the constructor and exposed to derived services.
        /// </summary>
        protected readonly IConfiguration Configuration;

        private readonly IUserInfoManager userInfoManager;

        /// <summary>
        /// Sent as the x-client-agent header, but only on requests that also carry a token.
        /// </summary>
        private readonly string clientAgent = "0/1/ios/3/4";

        #endregion
        
        #region Constructor

        /// <summary>
        /// The IoC container must be able to supply both services before any derived service is
        /// created, because they are resolved here rather than injected.
        /// </summary>
        protected WebServiceBase()
        {
            Configuration = IoC.Get<IConfiguration>();
            userInfoManager = IoC.Get<IUserInfoManager>();
        }
        
        #endregion
        
        #region Methods

        #region GET

        /// <summary>
        /// A 401 marks authentication as invalid; every other status is ignored here. The flag is
        /// set through the dispatcher so the change runs on the UI thread, and the manager is
        /// fetched from the container again instead of using the cached field.
        /// </summary>
        private void HandleWebException(WebException webException)
        {
            if ((webException.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                          {
                                                              IoC.Get<IUserInfoManager>().IsAuthenticationValid = false;
                                                          });
            }
        }

        /// <summary>
        /// Returns the response stream, or null on any failure unless rethrow is set and the
        /// failure is a WebException. Args are appended to any query already on the uri.
        /// </summary>
        public async Task<Stream> Get(Uri uri, IDictionary<string, object> args = null, bool rethrow = false)
        {
            var uriBuilder = new UriBuilder(uri);
            var queryString = new StringBuilder(uriBuilder.Query);

            // We only need to iterate over the args collection if it has been defined.
            if (args?.Count > 0)
            {
                AppendParameters(args, queryString);
            }

            uriBuilder.Query = queryString.ToString();

            try
            {
                var request = WebRequest.CreateHttp(uriBuilder.Uri);
                // Buffers the whole response so the returned stream can be read after the call
                // completes.
                request.AllowReadStreamBuffering = true;

                if (!string.IsNullOrEmpty(userInfoManager?.AuthenticationToken))
                {
                    request.Headers[TokenParam] = userInfoManager.AuthenticationToken;
                    request.Headers["x-client-agent"] = clientAgent;
                }

                request.Method = "GET";

                // Execute the request.
                WebResponse webResponse;

                try
                {
                    webResponse = await request.GetResponseAsync();
                }
                catch (WebException we)
                {
                    // The 401 check runs before any rethrow, so the authentication flag is cleared
                    // even when the exception propagates.
                    HandleWebException(we);

                    if (rethrow)
                    {
                        throw we;
                    }

                    webResponse = null;
                }
                catch
                {
                    webResponse = null;
                }

                return webResponse?.GetResponseStream();
            }
            catch (Exception e) when (!(rethrow && e is WebException))
            {
                return null;
            }
        }

        /// <summary>
        /// The stream from the untyped Get, which may be null, is passed to ReadFromJson on a
        /// background task.
        /// </summary>
        public async Task<T> Get<T>(Uri uri, IDictionary<string, object> args = null, bool rethrow = false)
        {
            return await TaskEx.Run(async () => (await Get(uri, args, rethrow)).ReadFromJson<T>());
        }

        #endregion

        #region POST

        /// <summary>
        /// Returns the raw WebResponse, or null on any failure; exceptions are not rethrown.
        /// Setting ignoreAuthToken leaves out both the token and the client-agent headers.
        /// </summary>
        public async Task<WebResponse> Post(Uri uri, List<KeyValuePair<string, string>> headerParams = null, IDictionary<string, object> args = null, bool ignoreAuthToken = false)
        {
            return await TaskEx.Run<WebResponse>(async () =>
            {
                var uriBuilder = new UriBuilder(uri);
                var queryString = new StringBuilder(uriBuilder.Query);

                uriBuilder.Query = queryString.ToString();

                try
                {
                    var request = WebRequest.CreateHttp(uriBuilder.Uri);

                    if (!string.IsNullOrEmpty(userInfoManager?.AuthenticationToken) && !ignoreAuthToken)
                    {
                        request.Headers[TokenParam] = userInfoManager.AuthenticationToken;
                        request.Headers["x-client-agent"] = clientAgent;
                    }

                    if (headerParams != null)
                    {
                        // Caller headers are applied after the token, so an entry with the same
                        // key replaces it.
                        foreach (var keyValuePair in headerParams)
                        {
                            request.Headers[keyValuePair.Key] = keyValuePair.Value;
                        }
                    }

                    request.ContentType = "application/x-www-form-urlencoded";
                    request.Method = "POST";

                    // The body is written only when args are given. The writer is disposed before
                    // the response is requested, so the body is flushed and complete when the
                    // request is sent.
                    if (args?.Count > 0)
                    {
                        using (var newStream = await request.GetRequestStreamAsync())
                        using (var requestStream = new StreamWriter(newStream))
                        {
                            requestStream.Write(GetPostParameters(args));
                        }
                    }

                    // Execute the request.
                    WebResponse webResponse;
                    try
                    {
                        webResponse = await request.GetResponseAsync();
                    }
                    catch (WebException  webException)
                    {
                        HandleWebException(webException);
                        webResponse = null;
                    }
                    catch
                    {
                        webResponse = null;
                    }

                    return webResponse;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Posts, then passes the response stream to ReadFromJson. When the untyped Post returns
        /// null, ReadFromJson receives null.
        /// </summary>
        public async Task<T> Post<T>(Uri uri, List<KeyValuePair<string, string>> headerParams = null, IDictionary<string, object> args = null, bool ignoreAuthToken = false)
        {
            return await TaskEx.Run(async () =>
            {
                WebResponse webResponse;
                try
                {
                    webResponse = await Post(uri, headerParams, args, ignoreAuthToken);
                }
                catch (WebException webException)
                {
                    HandleWebException(webException);
                    webResponse = null;
                }
                catch
                {
                    webResponse = null;
                }

                return (webResponse?.GetResponseStream()).ReadFromJson<T>();
            });
        }

        #endregion

        /// <summary>
        /// Writes key=value pairs separated by '&amp;'. A leading '&amp;' is added when the builder
        /// already holds text. Keys are appended unescaped.
        /// </summary>
        protected static void AppendParameters(IEnumerable<KeyValuePair<string, object>> args, StringBuilder queryString)
        {
            var isFirstIteration = queryString.Length == 0;
            foreach (var keyValuePair in args)
            {
                if (!isFirstIteration)
                {
                    queryString.Append('&');
                }

                isFirstIteration = false;
                queryString.Append(keyValuePair.Key);
                queryString.Append('=');

                // A boxed bool matches here and is written as lowercase true or false. A null
                // value does not match, and Convert.ToString turns it into an empty string, giving
                // "key=".
                if (keyValuePair.Value is bool?)
                {
                    queryString.Append(((bool?)keyValuePair.Value).Value ? "true" : "false");

                }
                else
                {
                    queryString.Append(Uri.EscapeDataString(Convert.ToString(keyValuePair.Value)));
                }

            }
        }

        /// <summary>
        /// Builds a form-encoded body with both keys and values escaped. For example, {a=1, b="x
        /// y"} becomes "a=1&amp;b=x%20y".
        /// </summary>
        private string GetPostParameters(IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var postData = new StringBuilder();
            foreach (var parameter in parameters)
            {
                if (postData.Length > 0)
                {
                    postData.Append("&");
                }
                postData.Append(Uri.EscapeDataString(parameter.Key));
                postData.Append("=");
                postData.Append(Uri.EscapeDataString(parameter.Value.ToString()));
            }
            return postData.ToString();
        }
    
        #endregion
    }
}
