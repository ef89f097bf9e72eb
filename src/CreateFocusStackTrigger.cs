/*
 * Enumerates four triggers for creating a focus stack; User is the default value zero.
 */
namespace Calderix.Focus
{
	public enum CreateFocusStackTrigger
	{
		User,
		Restore,
		LoadData,
		LoadLayout
	}
}
