/*
 * Five kinds of parameter value cell; None is the default zero value.
 */
namespace Calderix.Focus.ParametersControl
{
    internal enum FocusLineParameterValueCellType
    {
        None,
        Value,
        Flag,
        PositionSensor,
        CardioidSwitch
    }
}
