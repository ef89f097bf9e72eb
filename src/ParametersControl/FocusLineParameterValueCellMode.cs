/*
 * Four modes for a parameter value cell, with Default as the zero value.
 */
namespace Calderix.Focus.ParametersControl
{
    internal enum FocusLineParameterValueCellMode
    {
        Default,
        Integer,
        Log,
        Precision
    }
}
