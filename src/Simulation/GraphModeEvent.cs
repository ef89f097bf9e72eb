/*
 * Handler delegate that receives only GraphModeEventArgs, with no sender parameter.
 */
namespace Calderix.Focus.Simulation
{
	internal delegate void GraphModeEvent(GraphModeEventArgs e);
}
