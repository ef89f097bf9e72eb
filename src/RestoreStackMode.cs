/*
 * Two modes for restoring a stack, with InternalAllways as the zero default.
 */
namespace Calderix.Focus
{
	internal enum RestoreStackMode
	{
		InternalAllways,
		External
	}
}
