/*
 * Shows a popup as a message box with the title and message on separate lines; buttonText is not
 * used.
 */
using System;
using System.Windows;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
	public class PopupManager : IPopupManager
	{
		public void ShowMessage(string title, string message, string buttonText)
		{
			MessageBox.Show(title + Environment.NewLine + message);
		}
	}
}
