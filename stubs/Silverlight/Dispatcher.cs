// Stand-in for the Silverlight runtime's UI thread (System.Windows.Deployment, System.Windows.Threading.Dispatcher
// and DispatcherTimer): one thread that runs queued actions in order, with a SynchronizationContext so that an await
// started there comes back there. An exception in one action is written to stderr and the thread goes on.
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace System.Windows
{
	public class Deployment
	{
		private static readonly Lazy<Deployment> current = new Lazy<Deployment>(() => new Deployment());

		private Deployment()
		{
			Dispatcher = new Dispatcher();
		}

		public static Deployment Current
		{
			get { return current.Value; }
		}

		public Dispatcher Dispatcher { get; private set; }
	}
}

namespace System.Windows.Threading
{
	public class Dispatcher
	{
		private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		private readonly Thread thread;

		internal Dispatcher()
		{
			thread = new Thread(Run) { IsBackground = true, Name = "Dispatcher" };
			thread.Start();
		}

		public bool CheckAccess()
		{
			return Thread.CurrentThread == thread;
		}

		/// <summary>
		/// Returns nothing in this stub, unlike Silverlight, whose BeginInvoke returns a
		/// DispatcherOperation; the action only joins the queue, even when the call comes from the
		/// dispatcher thread.
		/// </summary>
		public void BeginInvoke(Action action)
		{
			queue.Add(action);
		}

		/// <summary>
		/// Silverlight's Dispatcher has no such method; here the returned task carries the action's
		/// exception.
		/// </summary>
		public Task InvokeAsync(Action action)
		{
			var tcs = new TaskCompletionSource<object>();
			BeginInvoke(() =>
			{
				try
				{
					action();
					tcs.SetResult(null);
				}
				catch (Exception e)
				{
					tcs.SetException(e);
				}
			});
			return tcs.Task;
		}

		private void Run()
		{
			SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
			foreach (var action in queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
			}
		}

		private class DispatcherSynchronizationContext : SynchronizationContext
		{
			private readonly Dispatcher dispatcher;

			public DispatcherSynchronizationContext(Dispatcher dispatcher)
			{
				this.dispatcher = dispatcher;
			}

			public override void Post(SendOrPostCallback d, object state)
			{
				dispatcher.BeginInvoke(() => d(state));
			}

			public override void Send(SendOrPostCallback d, object state)
			{
				if (dispatcher.CheckAccess())
					d(state);
				else
					dispatcher.InvokeAsync(() => d(state)).Wait();
			}

			public override SynchronizationContext CreateCopy()
			{
				return this;
			}
		}
	}

	public class DispatcherTimer
	{
		private Timer timer;

		public event EventHandler Tick;

		public TimeSpan Interval { get; set; }

		public bool IsEnabled { get; private set; }

		public void Start()
		{
			Stop();
			IsEnabled = true;
			timer = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(OnTick), null, Interval, Interval);
		}

		public void Stop()
		{
			IsEnabled = false;
			timer?.Dispose();
			timer = null;
		}

		private void OnTick()
		{
			if (IsEnabled)
				Tick?.Invoke(this, EventArgs.Empty);
		}
	}
}
