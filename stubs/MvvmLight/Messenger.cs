// Replacement for GalaSoft.MvvmLight (not served by any registry here): the messenger that delivers a message to
// every recipient registered for its type, and the helper that runs an action on the UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace GalaSoft.MvvmLight.Messaging
{
	public interface IMessenger
	{
		void Register<TMessage>(object recipient, Action<TMessage> action);

		void Send<TMessage>(TMessage message);

		void Unregister(object recipient);
	}

	public class Messenger : IMessenger
	{
		private readonly List<Tuple<object, Type, Delegate>> registrations = new List<Tuple<object, Type, Delegate>>();

		public static IMessenger Default { get; } = new Messenger();

		public void Register<TMessage>(object recipient, Action<TMessage> action)
		{
			lock (registrations)
				registrations.Add(Tuple.Create(recipient, typeof(TMessage), (Delegate)action));
		}

		public void Send<TMessage>(TMessage message)
		{
			Action<TMessage>[] actions;
			lock (registrations)
				actions = registrations.Where(r => r.Item2 == typeof(TMessage)).Select(r => (Action<TMessage>)r.Item3).ToArray();
			foreach (var action in actions)
				action(message);
		}

		public void Unregister(object recipient)
		{
			lock (registrations)
				registrations.RemoveAll(r => r.Item1 == recipient);
		}
	}
}

namespace GalaSoft.MvvmLight.Threading
{
	public static class DispatcherHelper
	{
		public static void CheckBeginInvokeOnUI(Action action)
		{
			if (Deployment.Current.Dispatcher.CheckAccess())
				action();
			else
				Deployment.Current.Dispatcher.BeginInvoke(action);
		}
	}
}
