// Replacement for NExtensions' inversion of control (not served by any registry here): one instance per
// registered type, created on its first Get.
using System;
using System.Collections.Generic;

namespace NExtensions.InversionOfControl
{
	public static class IoC
	{
		private static readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();
		private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

		public static void Register<TService, TImplementation>() where TImplementation : TService, new()
		{
			lock (factories)
				factories[typeof(TService)] = () => new TImplementation();
		}

		public static void Register<TService>(TService instance)
		{
			lock (factories)
				factories[typeof(TService)] = () => instance;
		}

		public static bool IsRegistered<TService>()
		{
			lock (factories)
				return factories.ContainsKey(typeof(TService));
		}

		public static TService Get<TService>()
		{
			lock (factories)
			{
				object instance;
				if (!instances.TryGetValue(typeof(TService), out instance))
				{
					Func<object> factory;
					if (!factories.TryGetValue(typeof(TService), out factory))
						throw new InvalidOperationException(typeof(TService) + " is not registered.");
					instances[typeof(TService)] = instance = factory();
				}
				return (TService)instance;
			}
		}
	}
}
