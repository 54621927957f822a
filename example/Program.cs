/*
 * Starts the app on the dispatcher thread, then keeps the process alive.
 */
using System.Threading;
using System.Windows;
using Silverlight_renroto;

Deployment.Current.Dispatcher.BeginInvoke(() => new App().RaiseStartup());
Thread.Sleep(Timeout.Infinite);
