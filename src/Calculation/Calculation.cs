using Calderix.Communication;
using Calderix.Communication.Types;
using Calderix.Focus.DeviceList;
using System;
using System.Collections.Concurrent;

namespace Calderix.Focus.Calculation
{
  internal class Calculation
  {

    private FocusBaseData device;

    /// <summary>
    /// dB taken off every element's gain while split beam is on, applied in blackmanHarrisWindow to
    /// both beams.
    /// </summary>
    private const double SPLITPREGAIN = -3;

    // Funktions-Indizes der Beam-Parameter
    private const int SCANANGLE = 4;
    private const int STEERANGLE = 5;
    private const int ARRAYCURVE = 6;
    private const int GAIN = 7;
    private const int CENTER = 8;
    private const int CENTERDOT = 9;

    // Flags der Beam-Parameter
    private const int CHECKBOXBOWCURVE = 1;
    private const int CHECKBOXWINDOW = 2;
    /// <summary>
    /// CHECKBOXHIGHPASS and CHECKBOXSPLITBEAM share bit 1 with CHECKBOXBOWCURVE. They do not clash
    /// because each is read from a different function index.
    /// </summary>
    private const int CHECKBOXHIGHPASS = 1;
    private const int CHECKBOXSPLITBEAM = 1;

    public Calculation(FocusBaseData device) {
      this.device = device;
      this.device.CalculationRequest += new FocusBaseData.CalculationRequestDelegate(device_CalculationRequest);

      connectData(device);
    }

    private void connectData(FocusBaseData device) {
      foreach (LineFocusParameters parameter in device.Parameters) {

        bool handled = false;

        switch (parameter.FunctionIndex) {
          case SCANANGLE: handled = true; break;
          case STEERANGLE: handled = true; break;
          case CENTER: handled = true; break;
          case GAIN: handled = true; break;
          case ARRAYCURVE: handled = true; break;
          case CENTERDOT: handled = true; break;            
        }

        // Only parameters of the base address get a handler, so changes on other addresses do not
        // start a recalculation.
        if (parameter.DeviceAddr != device.GetBaseDeviceAddr()) {
          handled = false;
        }

        if (handled) {
          // Runs once for every parameter that matches, without sending to the DSP. This fills the
          // local delay and gain values before any event arrives.
          calculate(false);
          SystemLog.Instance.WriteLine(String.Format("LineFocusParameters {0} Connect {1}.{2}", device.GetDeviceAddr(), parameter.DspAddrMsb, parameter.DspAddrLsb));
          parameter.NewData += new EventHandler(parameter_NewData);
        }        
      }
    }

    /// <summary>
    /// Stacked devices are skipped here and in parameter_NewData, so their DSP values are never
    /// overwritten.
    /// </summary>
    private void device_CalculationRequest(CalculationRequestEventArgs e) {
      if (device.IsStacked()) {
        return;
      }
      calculate(e.SendToDsp);
    }

    private void parameter_NewData(object sender, EventArgs e) {
      if (device.IsStacked()) {
        return;
      }
      DataTypeNewDataEventArgs et = e as DataTypeNewDataEventArgs;
      bool sendDspValue = true;

      if (et != null) {
        // Values read back from the DSP, or written by a calculation, are recalculated locally but
        // not sent back again. This stops a feedback loop.
        if (et.Trigger == DataTypeNewDataEventTrigger.DspValueReadback ||
            et.Trigger == DataTypeNewDataEventTrigger.Calculation) {
          sendDspValue = false;
        }
      }

      SystemLog.Instance.WriteLine(String.Format("LineFocusParameters {0} Calculate {1} {2}", device.GetDeviceAddr(), sender, sendDspValue));
      calculate(sendDspValue);
    }

    private void calculate(bool sendToDsp) {

      double gain = getValue(1, GAIN);
      double center = getValue(1, CENTER);
      bool windowOn = (getFlags(1, STEERANGLE) & CHECKBOXWINDOW) == CHECKBOXWINDOW;
      int waveguideProcent = (int)getValue(1, ARRAYCURVE);
      bool highpassOn = (getFlags(1, ARRAYCURVE) & CHECKBOXHIGHPASS) == CHECKBOXHIGHPASS;

      // The high-pass depends only on the array curve value and its flag, so it is sent before the
      // gain and delay work.
      if (sendToDsp) {
        device.SetFocusHighPass(1, waveguideProcent, highpassOn);
      }

      // Shading must come before the delays, and both must be computed before
      // EmitCalculationChanged, so listeners see one consistent set.
      blackmanHarris(1, gain, center, windowOn, sendToDsp);
      calculateFocusBeam(1, sendToDsp);

      // split beam
      if (isSplitBeam()) {

        gain = getValue(2, GAIN);
        center = getValue(2, CENTER);
        windowOn = (getFlags(2, STEERANGLE) & CHECKBOXWINDOW) == CHECKBOXWINDOW;
        waveguideProcent = (int)getValue(2, ARRAYCURVE);
        highpassOn = (getFlags(2, ARRAYCURVE) & CHECKBOXHIGHPASS) == CHECKBOXHIGHPASS;

        if (sendToDsp) {
          device.SetFocusHighPass(2, waveguideProcent, highpassOn);
        }

        blackmanHarris(2, gain, center, windowOn, sendToDsp);
        calculateFocusBeam(2, sendToDsp);

      } else {  // Alle Speaker anderer Seite Mute_Gain2 auf Wert -140 setzen
        setMuteGain2(sendToDsp);
      }

      // lokale Werte aktualisieren
      device.EmitCalculationChanged();

    }

    /// <summary>
    /// ArrauGain 2 auf sehr leise setzen
    /// </summary>
    /// <param name="sendToDsp"></param>
    private void setMuteGain2(bool sendToDsp) {
      LineDataSet ldsDSP = device.LineDataSet;

      for (int i = 1; i <= ldsDSP.SpeakerCount; i++) {
        // Linear gain 0 is stored locally, and -140 dB is sent to the DSP as a practical mute,
        // because Log10(0) cannot be sent.
        ldsDSP.Array[i].Gain[2] = 0;
        if (sendToDsp) {
          device.SetFocusGainLine(2, i, -140);
        }
      }
    }

    /// <summary>
    /// Im Eye-Diagram die Checkbox für Split-Beam zur Abfrage programmiert.
    /// </summary>
    /// <returns></returns>
    private bool isSplitBeam() {
      int flags = getFlags(2, SCANANGLE);
      return (flags & CHECKBOXSPLITBEAM) == CHECKBOXSPLITBEAM;
    }


    /// <summary>
    /// Parameter anhand von ParameterTyp holen
    /// </summary>
    /// <param name="parameterType"></param>
    /// <returns></returns>
    private double getValue(int beamType, int parameterType) {
      // The first parameter matching both channel and index wins. A missing parameter reads as 0,
      // which means no angle, no gain in dB and a zero center.
      foreach (var bfd in device.Parameters) {
        if (bfd.Channel == beamType && bfd.FunctionIndex == parameterType) {
          return bfd.Value;
        }
      }
      return 0;
    }

    /// <summary>
    /// Flags anhand von ParameterTyp holen
    /// </summary>
    /// <param name="parameterType"></param>
    /// <returns></returns>
    private int getFlags(int beamType, int parameterType) {
      foreach (var bfd in device.Parameters) {
        if (bfd.Channel == beamType && bfd.FunctionIndex == parameterType) {
          return bfd.Flags;
        }
      }
      return 0;
    }











    /// <summary>
    /// Beam über Delay berechnen und an DSP senden
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="sendToDsp"></param>
    private void calculateFocusBeam(int channel, bool sendToDsp) {

      LineDataSet ldsFunc = device.LineDataSet;

      double dSteerAngle = getValue(channel, STEERANGLE);
      double dScanAngle = getValue(channel, SCANANGLE);
      bool bCheck_bowCurve = (getFlags(channel, STEERANGLE) & CHECKBOXBOWCURVE) == CHECKBOXBOWCURVE;

      double dTime = 0; // s
      double dUptilt = 0; // dist zw. center Arrayelement 
      double dDownTilt = 0;
      double dDistWgAligned2Sp = 0;

      double dDelayMinShift = 1000;
      double dOptimalSpeakerSpacing = 0.101; // m

      // The bow-curve taper samples half a sine period across the array. For example, 8 speakers
      // give pi/8 per element, sampled at (i-0.5).
      double dOptimalAngle = Math.PI / ldsFunc.SpeakerCount;



      // Speaker 1 is the reference for the scan delays. Each later element adds its spacing times
      // sin(scanAngle) / 340 m/s.
      ldsFunc.Array[1].Delay[channel] = 0;

      // time-Delays
      for (int i = 1; i <= ldsFunc.SpeakerCount; i++) {

        if (i > 1) {
          dDistWgAligned2Sp = ldsFunc.Array[i].Pos - ldsFunc.Array[i - 1].Pos;

          dUptilt = dDistWgAligned2Sp * Math.Sin((2 * Math.PI / 360) * dScanAngle);

          dTime = dTime + dUptilt / 340;
          ldsFunc.Array[i].Delay[channel] = dTime;
        }

      }

      // Angle compensation

      for (int i = 1; i <= ldsFunc.SpeakerCount; i++) {

        if (bCheck_bowCurve) {
          // Abstand für unterschiedliche End und Middle Elemente
          if (i == 1) {
            // With the bow curve on, the first pair's spacing replaces the 0.101 m default for the
            // whole array. This needs at least two speakers, or Array[2] is read.
            dOptimalSpeakerSpacing = Math.Abs(ldsFunc.Array[i].Pos - ldsFunc.Array[i + 1].Pos);
          }

          if (i > 1) {
            dDistWgAligned2Sp = Math.Abs(ldsFunc.Array[i].Pos - ldsFunc.Array[i - 1].Pos);
          } else if (i < ldsFunc.SpeakerCount) {
            dDistWgAligned2Sp = Math.Abs(ldsFunc.Array[i].Pos - ldsFunc.Array[i + 1].Pos);
          } else {
            dDistWgAligned2Sp = ldsFunc.Spacing;
          }

          dDownTilt = Math.Sin(dOptimalAngle * ((i - 0.5))) / 100000;
          // The steer term is -steer/2 * count * spacing * sin(...) / 100000 seconds. For example,
          // steer 10, 8 speakers, 0.1 m and sin 1 give -0.5 ms.
          ldsFunc.Array[i].Delay[channel] = ldsFunc.Array[i].Delay[channel] + (-dSteerAngle / 2 * ldsFunc.SpeakerCount * dOptimalSpeakerSpacing * dDownTilt);

        }


        // Min sample be one measure
        if (dDelayMinShift > ldsFunc.Array[i].Delay[channel]) {
          dDelayMinShift = ldsFunc.Array[i].Delay[channel];
        }

      }

      double dMaxMS = 0;
      //Max in ms

      for (int i = 1; i <= ldsFunc.SpeakerCount; i++) {
        // kleinsten Delay auf 0,00001 shiften
        ldsFunc.Array[i].Delay[channel] = ldsFunc.Array[i].Delay[channel] - dDelayMinShift + 0.00001;

      }

      for (int i = 1; i <= ldsFunc.SpeakerCount; i++) {
        if (sendToDsp) {

          // Pseudo Varibale um den Array-offset in Richtung Schallwand zu schieben.
          double noDelay = this.getValue(channel, CENTERDOT) / 1000;
          device.SetFocusDelay(channel, i, ldsFunc.Array[i].Delay[channel] + noDelay);
        }

        // get max. delay for delaytime readjustment below >> was especially required for
        // split + steered model due to the doubled next phase shift potential.
        if (dMaxMS < ldsFunc.Array[i].Delay[channel]) {
          dMaxMS = ldsFunc.Array[i].Delay[channel];
        }

      }

    }

    public void blackmanHarris(int channel, double gain, double center, bool windowOn, bool sendToDsp) {

      LineDataSet ldsBH = device.LineDataSet;

      // Blackmann Harris Window und Gain berechnen
      for (int i = 1; i <= ldsBH.SpeakerCount; i++) {

        blackmanHarrisWindow(gain, windowOn, channel, center, i);

        if (sendToDsp) {
          // Gain is converted back with 10*log10, so it acts as a power ratio, matching the
          // Pow(10, gain/10) used when it was computed.
          device.SetFocusGainLine(channel, i, 10 * Math.Log10(ldsBH.Array[i].Gain[channel]));
        }

      }

    }




    /// <summary>
    /// für EyeDiagram => Berechnung der Shading Funktion
    /// </summary>
    /// <param name="gain"></param>
    /// <param name="windowOn"></param>
    /// <param name="ch"></param>
    /// <param name="center"></param>
    /// <param name="index"></param>
    public void blackmanHarrisWindow(double gain, bool windowOn, int ch, double center, int index) {

      LineDataSet ldsBH = device.LineDataSet;

      // Checks the device's split state rather than the channel, so beam 1 also drops by 3 dB when
      // split is on.
      if (isSplitBeam()) {
        gain = gain + SPLITPREGAIN;
      }

      double nCount = ldsBH.SpeakerCount;
      double alpha = Math.PI / nCount;

      // Window mittels gewaehlter NA in einen zentralen, aufzubrechenden, Bereich und einen Rand teilen
      double center2num = nCount * center / 100;

      // Center is a percentage of the array. For example, 8 speakers at 50 give 4 elements on each
      // side.
      int numWindowRight = (int)(nCount - Math.Round(center2num));
      // Each half needs at least one element, or the divisions by numWindowLeft and numWindowRight
      // would divide by zero.
      if (numWindowRight == 0) {
        numWindowRight = 1;  // if on edge use it as slop to signal
      }

      int numWindowLeft = (int)nCount - numWindowRight;

      int windowPosition = 0;

      // mit Hilfe von numWindowRight eigenen alpha für rechten Window-Bereich berechnen
      // /2 da ei rechtem Fenster nur 1/2 Periode eines Cosliniencosinus abgetastet wird
      if (index <= center2num) {
        if (numWindowLeft == 0) {
          numWindowLeft = 1;
        }

        alpha = (Math.PI / numWindowLeft) / 2;
        windowPosition = index; // keine punktsymetrische Windows-Verschiebung erforderlich
      } else {
        alpha = (Math.PI / numWindowRight) / 2;
        // Right-side elements count down from the far end, so both halves rise towards the center.
        windowPosition = (int)nCount - index + 1; // Verschiebe Fenster symetrisch zum Punkt 0 
      }

      // BH_Window ein/aus?
      if (windowOn) {
        // The coefficients 0.42323 / 0.49755 / 0.07922 weight the half-window. Near the array ends
        // this gives values close to 0, where log10 gives large negative dB.
        ldsBH.Array[index].Gain[ch] = 1 *
          (Math.Pow(10, gain / 10) *
            1 *
            (0.42323 - 0.49755 * (Math.Cos(2 * alpha * (2 * windowPosition - 1) / 2)) + 0.07922 * (Math.Cos(4 * alpha * (2 * windowPosition - 1) / 2))));

      } else {
        ldsBH.Array[index].Gain[ch] = Math.Pow(10, gain / 10);
      }
    }

  }
}
