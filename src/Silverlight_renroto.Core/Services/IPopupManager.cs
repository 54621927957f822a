/*
 * Contract for showing a titled message with a button label.
 */
namespace Silverlight_renroto.Core.Services
{
	public interface IPopupManager
	{
		void ShowMessage(string title, string message, string buttonText);
	}
}
