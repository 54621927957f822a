using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using NExtensions.InversionOfControl;
using Silverlight_renroto;
using Silverlight_renroto.Core.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Silverlight_renroto.Tests
{
	// Starts the shop's server stand-in and the App, as the host does, in a home folder of its own.
	public class AppFixture : IAsyncLifetime
	{
		/// <summary>
		/// Lines are appended from the process output callback, which runs off the test thread, so
		/// both reading and writing take the lock.
		/// </summary>
		private readonly StringBuilder serverOutput = new StringBuilder();
		private readonly StringWriter appOutput = new StringWriter();
		private readonly StringWriter appError = new StringWriter();
		/// <summary>
		/// Holds Download's results by path: the first call fetches the bytes, and later calls
		/// return the same array.
		/// </summary>
		private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
		private Process server;

		/// <summary>
		/// A GUID in the name gives each fixture its own folder under the temp path.
		/// </summary>
		public string Home { get; } = Path.Combine(Path.GetTempPath(), "videoshop-tests-" + Guid.NewGuid().ToString("N"));

		public string ServerUri { get; private set; }

		public HttpClient Http { get; } = new HttpClient();

		public string AppOutput
		{
			get { lock (appOutput) return appOutput.ToString(); }
		}

		public string AppError
		{
			get { lock (appError) return appError.ToString(); }
		}

		public string ServerOutput
		{
			get { lock (serverOutput) return serverOutput.ToString(); }
		}

		public async Task InitializeAsync()
		{
			// HOME is set and the XDG variables are cleared before the App is created, so any
			// folder derived from them lies under Home; Videos and .local/share exist beforehand.
			Directory.CreateDirectory(Path.Combine(Home, "Videos"));
			Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
			Environment.SetEnvironmentVariable("HOME", Home);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
			// App threads can write at the same time, so the writes go through synchronized
			// wrappers.
			Console.SetOut(TextWriter.Synchronized(appOutput));
			Console.SetError(TextWriter.Synchronized(appError));

			// Walks up from the build output until it finds a folder holding stubs and uses that
			// as the root for the server project. TrimEnd is needed because BaseDirectory ends
			// with a slash, and GetDirectoryName of "/a/b/" is just "/a/b".
			var root = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(root, "stubs")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			// Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
			// the server can bind to that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			ServerUri = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
			listener.Stop();

			// --no-build runs the server project as it is already built; the arguments after --
			// tell the server which URL to listen on.
			server = Process.Start(new ProcessStartInfo("dotnet", $"run --no-build --project {root}/stubs/VideoShopServer -- --urls {ServerUri}")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			// Only standard output is kept. Standard error is still read, so its pipe keeps
			// draining, but nothing handles those lines, so they are dropped.
			server.OutputDataReceived += (s, e) => { lock (serverOutput) serverOutput.AppendLine(e.Data); };
			server.BeginOutputReadLine();
			server.BeginErrorReadLine();
			// Retries until a request for the NCSI page completes within one second, for up to 60
			// seconds. Wait returns false on a timeout, and a failed request throws, which Safe
			// turns into false, so both cases simply mean another try.
			await Until(() => Http.GetAsync(ServerUri + "ncsi.txt").Wait(1000), 60);

			Environment.SetEnvironmentVariable("VIDEOSHOP_API_HOST", ServerUri + "api/player/1.0/");
			Environment.SetEnvironmentVariable("VIDEOSHOP_NCSI_URL", ServerUri + "ncsi.txt");
			App app = null;
			// The App is built and RaiseStartup is called on the dispatcher, as the plug-in would
			// do; the Application constructor also makes the new App Application.Current.
			await Deployment.Current.Dispatcher.InvokeAsync(() =>
			{
				app = new App();
				app.RaiseStartup();
			});
			await app.Started;
			// Startup is only counted as done once the settings manager has a preroll URI;
			// SettingsTests later expects that URI to point at the server.
			await Until(() => IoC.Get<ISettingsManager>().LastPrerollUri != null);
		}

		public Task DisposeAsync()
		{
			// Kill(true) stops the whole process tree, so any child processes that dotnet run
			// started are stopped as well.
			server.Kill(true);
			return Task.CompletedTask;
		}

		/// <summary>
		/// The lambda given to BeginInvoke runs as async void, which would lose both the result and
		/// any exception; the TaskCompletionSource carries them back to the caller instead.
		/// </summary>
		public static Task<T> OnUi<T>(Func<Task<T>> function)
		{
			var tcs = new TaskCompletionSource<T>();
			Deployment.Current.Dispatcher.BeginInvoke(async () =>
			{
				try
				{
					tcs.SetResult(await function());
				}
				catch (Exception e)
				{
					tcs.SetException(e);
				}
			});
			return tcs.Task;
		}

		/// <summary>
		/// Reuses the generic overload with a dummy true result, so that exceptions are passed back
		/// the same way.
		/// </summary>
		public static Task OnUi(Func<Task> function)
		{
			return OnUi(async () =>
			{
				await function();
				return true;
			});
		}

		public static Task OnUi(Action action)
		{
			return Deployment.Current.Dispatcher.InvokeAsync(action);
		}

		/// <summary>
		/// Checks every 50 ms and treats an exception from the condition as false. It throws
		/// TimeoutException once the time runs out; with the default 30 seconds, that is about 600
		/// checks.
		/// </summary>
		public static async Task Until(Func<bool> condition, int seconds = 30)
		{
			var watch = Stopwatch.StartNew();
			while (!Safe(condition))
			{
				if (watch.Elapsed.TotalSeconds > seconds)
					throw new TimeoutException("The condition was not met in time.");
				await Task.Delay(50);
			}
		}

		/// <summary>
		/// Blocks on Result while holding the lock, so callers wait for one download at a time,
		/// whatever the path. A failed request throws AggregateException and caches nothing.
		/// </summary>
		public byte[] Download(string path)
		{
			lock (served)
			{
				if (!served.ContainsKey(path))
					served[path] = Http.GetByteArrayAsync(ServerUri + path).Result;
				return served[path];
			}
		}

		private static bool Safe(Func<bool> condition)
		{
			try
			{
				return condition();
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Ties the "App" name used by [Collection] to AppFixture, so xUnit creates one fixture shared
	/// by all those classes; the assembly attribute makes them run one at a time.
	/// </summary>
	[CollectionDefinition("App")]
	public class AppCollection : ICollectionFixture<AppFixture>
	{
	}
}
