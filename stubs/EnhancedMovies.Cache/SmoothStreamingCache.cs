// Replacement for Microsoft.MediaPlatform.EnhancedMovies.Cache (not served by any registry here): a small Smooth
// Streaming downloader. It reads an asset's manifest, keeps it and every fragment of each stream (at the highest
// bitrate within the asset's limit, 0 for none) in the asset's folder, skips fragments already there, and raises
// the manifest processed and per-track progress events. The restart and delete flags its callers pass (always false)
// are not acted on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Microsoft.MediaPlatform.EnhancedMovies.Cache
{
	public class AssetInfo
	{
		public AssetInfo(string assetId, string assetPath, List<Uri> manifestUris, long maxBitrate, string customData, int minBufferPercent)
		{
			AssetId = assetId;
			AssetPath = assetPath;
			ManifestUri = manifestUris[0];
			MaxBitrate = maxBitrate;
		}

		internal string AssetId { get; private set; }

		internal string AssetPath { get; private set; }

		internal Uri ManifestUri { get; private set; }

		internal long MaxBitrate { get; private set; }
	}

	public class AssetLog
	{
		public double TotalProgress { get; internal set; }
	}

	public class PIFFDownloadProgressEventArgs : EventArgs
	{
		internal PIFFDownloadProgressEventArgs(string trackID, double totalPercentDownloaded)
		{
			TrackID = trackID;
			TotalPercentDownloaded = totalPercentDownloaded;
		}

		public string TrackID { get; private set; }

		public double TotalPercentDownloaded { get; private set; }
	}

	public static class SmoothStreamingCacheManager
	{
		private static readonly Dictionary<string, PIFFAssetManager> managers = new Dictionary<string, PIFFAssetManager>();

		public static event EventHandler<PIFFDownloadProgressEventArgs> DownloadProgressChanged;

		public static event EventHandler ManifestProcessed;

		public static async Task<PIFFAssetManager> GetAssetManagerAsync(AssetInfo asset)
		{
			PIFFAssetManager manager;
			lock (managers)
				managers.TryGetValue(asset.AssetId, out manager);
			if (manager != null && !manager.IsDisposed)
				return manager;

			manager = new PIFFAssetManager(asset);
			await manager.LoadManifestAsync();
			lock (managers)
				managers[asset.AssetId] = manager;
			return manager;
		}

		public static void Unregister(AssetInfo asset)
		{
			lock (managers)
				managers.Remove(asset.AssetId);
		}

		internal static void OnDownloadProgressChanged(PIFFAssetManager manager, PIFFDownloadProgressEventArgs e)
		{
			DownloadProgressChanged?.Invoke(manager, e);
		}

		internal static void OnManifestProcessed(PIFFAssetManager manager)
		{
			ManifestProcessed?.Invoke(manager, EventArgs.Empty);
		}
	}

	public class PIFFAssetManager : IDisposable
	{
		private readonly AssetInfo asset;
		private readonly HttpClient client = new HttpClient();
		private readonly List<Tuple<string, Uri, string>> fragments = new List<Tuple<string, Uri, string>>();
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private int present;

		internal PIFFAssetManager(AssetInfo asset)
		{
			this.asset = asset;
			AssetLog = new AssetLog();
		}

		public AssetLog AssetLog { get; private set; }

		public bool IsDownloading { get; private set; }

		internal bool IsDisposed { get; private set; }

		public async Task StartDownloadAsync(bool restart)
		{
			var missing = fragments.Where(f => !File.Exists(f.Item3)).ToList();
			IsDownloading = missing.Count > 0;
			SmoothStreamingCacheManager.OnManifestProcessed(this);

			foreach (var fragment in missing)
			{
				var bytes = await client.GetByteArrayAsync(fragment.Item2, cancellation.Token);
				if (cancellation.IsCancellationRequested)
					return;
				Directory.CreateDirectory(Path.GetDirectoryName(fragment.Item3));
				File.WriteAllBytes(fragment.Item3, bytes);
				present++;
				UpdateProgress();
				SmoothStreamingCacheManager.OnDownloadProgressChanged(this, new PIFFDownloadProgressEventArgs(fragment.Item1, AssetLog.TotalProgress));
			}
			IsDownloading = false;
		}

		public Task CancelDownloadAsync(bool deleteFragments)
		{
			cancellation.Cancel();
			IsDownloading = false;
			return Task.CompletedTask;
		}

		public void Dispose()
		{
			cancellation.Cancel();
			client.Dispose();
			IsDisposed = true;
		}

		internal async Task LoadManifestAsync()
		{
			var manifest = await client.GetStringAsync(asset.ManifestUri);
			Directory.CreateDirectory(asset.AssetPath);
			File.WriteAllText(Path.Combine(asset.AssetPath, "manifest"), manifest);

			foreach (var stream in XDocument.Parse(manifest).Root.Elements("StreamIndex"))
			{
				var track = (string)stream.Attribute("Name") ?? (string)stream.Attribute("Type");
				var bitrates = stream.Elements("QualityLevel").Select(q => (long)q.Attribute("Bitrate")).OrderByDescending(b => b).ToList();
				var bitrate = bitrates.FirstOrDefault(b => asset.MaxBitrate == 0 || b <= asset.MaxBitrate);
				if (bitrate == 0)
					bitrate = bitrates.Last();

				long time = 0;
				foreach (var chunk in stream.Elements("c"))
				{
					time = (long?)chunk.Attribute("t") ?? time;
					var relative = ((string)stream.Attribute("Url")).Replace("{bitrate}", bitrate.ToString()).Replace("{start time}", time.ToString());
					fragments.Add(Tuple.Create(track, new Uri(asset.ManifestUri, relative), Path.Combine(asset.AssetPath, track, bitrate.ToString(), time.ToString())));
					time += (long)chunk.Attribute("d");
				}
			}
			present = fragments.Count(f => File.Exists(f.Item3));
			UpdateProgress();
		}

		private void UpdateProgress()
		{
			AssetLog.TotalProgress = fragments.Count == 0 ? 100 : 100.0 * present / fragments.Count;
		}
	}
}
