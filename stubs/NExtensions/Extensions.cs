// Replacement for NExtensions (not served by any registry here): the message listener, the network connectivity
// contract and message, and the task, list and action extensions its callers use.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;

namespace NExtensions
{
	public static class TaskExtensions
	{
		public static void NotAwaited(this Task task)
		{
		}
	}

	public static class ListExtensions
	{
		public static void Push<T>(this IList<T> list, T item)
		{
			list.Add(item);
		}
	}
}

namespace NExtensions.Primitives
{
	public static class ActionExtensions
	{
		public static void Delay(Action action, TimeSpan delay)
		{
			var scheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
			Task.Delay(delay).ContinueWith(_ => action(), scheduler);
		}
	}
}

namespace NExtensions.Connectivity
{
	public interface INetworkConnectivity
	{
		bool HasInternetAccess { get; set; }

		void Start();

		Task<bool> WaitFirstInternetCheck();

		Task<bool> WaitNextInternetCheck();
	}

	public class InternetConnectivityChanged
	{
	}
}

namespace NExtensions.Messaging
{
	public abstract class MessageListenerBase<T> : IDisposable where T : class
	{
		private readonly WeakReference<T> target;

		protected MessageListenerBase(T target)
		{
			this.target = new WeakReference<T>(target);
		}

		protected IMessenger Messenger
		{
			get { return IoC.Get<IMessenger>(); }
		}

		public void Dispose()
		{
			Messenger.Unregister(this);
		}

		protected void HandleMessage(Action<T> action)
		{
			T alive;
			if (target.TryGetTarget(out alive))
				action(alive);
			else
				Dispose();
		}
	}
}
