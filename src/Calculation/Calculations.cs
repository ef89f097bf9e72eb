/*
 * Keeps one Calculation per device address in a concurrent dictionary. Adding builds the
 * Calculation, which subscribes to the device's events; TryAdd leaves any existing entry for that
 * address in place.
 */
using Calderix.Communication;
using Calderix.Communication.Types;
using Calderix.Focus.DeviceList;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Calderix.Focus.Calculation
{
  class Calculations
  {

    private ConcurrentDictionary<int, Calculation> calculations = new ConcurrentDictionary<int, Calculation>();

    public void AddCalculation(FocusBaseData device) {
      var calculation = new Calculation(device);
      
      calculations.TryAdd(device.GetDeviceAddr(), calculation);
    }

    internal void Remove(int deviceAddr) {
      calculations.TryRemove(deviceAddr, out _);
    }

  }
}
