/*
 * Three graph modes, where None is the enum's default zero value.
 */
namespace Calderix.Focus.Simulation
{
	internal enum GraphMode
	{
		None,
        Spl,
        Freq
	}
}
