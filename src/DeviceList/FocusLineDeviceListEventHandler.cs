/*
 * Handler delegate that receives a sender and FocusLineDeviceListEventArgs and returns nothing.
 */
namespace Calderix.Focus.DeviceList
{
	internal delegate void FocusLineDeviceListEventHandler(object sender, FocusLineDeviceListEventArgs e);
}
