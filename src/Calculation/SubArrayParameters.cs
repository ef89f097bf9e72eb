/*
 * Fits Focus beam settings to per-speaker delays and gains that have been read back. A background
 * thread waits for readback, searches a grid of scan and steer angles for the best match to the
 * delays, then searches a grid of gain and window center for the best Blackman-Harris match to the
 * gains. Results go into working copies of the channel 1 parameters. The copies are loaded into
 * the live parameters only if the last fit checked stays under its error threshold.
 */
using Calderix.Communication;
using Calderix.Communication.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Calderix.Focus.Calculation
{
  /// <summary>
  /// Klasse zur Vorbereitung einer Utility Funktion welche nebst der Berechnung auch eine Ermittlung der Parameter vorsieht.
  /// Parameter werden ermittelt anhand der Einstellungen im CalderixNet vorher.
  /// </summary>
  class SubArrayParameters
  {
    // Funktions-Indizes der Beam-Parameter
    private const int SCANANGLE = 4;
    private const int STEERANGLE = 5;
    private const int GAIN = 7;
    private const int CENTER = 8;
    private const int CENTERDOT = 9;

    // Flags der Beam-Parameter
    private const int CHECKBOXBOWCURVE = 1;
    /// <summary>
    /// Both flags are bits in the Flags of the channel 1 STEERANGLE parameter, so bow curve (1) and
    /// window (2) switch independently.
    /// </summary>
    private const int CHECKBOXWINDOW = 2;

    /// <summary>
    /// Keyed by speaker number 1..Count; findArrayParameters indexes both dictionaries with these
    /// keys.
    /// </summary>
    private Dictionary<int, SystemDelay> delays;
    private Dictionary<int, DynamicGain> gains;
    private List<LineFocusParameters> parameters;
    /// <summary>
    /// Working copies; the searches write only here until loadParamters.
    /// </summary>
    private List<LineFocusParameters> newParameters;

    /// <summary>
    /// Used as the uniform spacing between neighbouring speakers in the delay model.
    /// </summary>
    private double distance;



    public SubArrayParameters(Dictionary<int, SystemDelay> delays, Dictionary<int, DynamicGain> gains, List<LineFocusParameters> parameters, double distance) {
      this.delays = delays;
      this.gains = gains;
      this.parameters = parameters;
      this.distance = distance;

      // erst mal Kopie machen
      newParameters = new List<LineFocusParameters>();
      foreach (var par in parameters) {
        newParameters.Add(new LineFocusParameters(par));
      }

      // Construction alone starts the search. IsBackground keeps this thread from holding the
      // process open.
      Thread thd = new Thread(findArrayParameters);
      thd.IsBackground = true;
      thd.Start();
    }

    /// <summary>
    /// Load with the Calculation trigger lets a handler like Calculation.parameter_NewData
    /// recalculate without sending to the DSP.
    /// </summary>
    private void loadParamters() {
      foreach (var par in newParameters) {
        foreach (var oldPar in parameters) {
          if (par.SameFunction(oldPar)) {
            oldPar.Load(par, DataTypeNewDataEventTrigger.Calculation);
          }
        }
      }
    }

    /// <summary>
    /// Wert im LineBeamDataset schreiben
    /// </summary>
    /// <param name="parameterType"></param>
    /// <param name="value"></param>
    private void setValue(int parameterType, double value) {
      // Only channel 1 is written, and every matching copy gets the value.
      foreach (var par in newParameters) {
        if (par.Channel == 1 && par.FunctionIndex == parameterType) {
          par.Value = value;
        }
      }
    }

    /// <summary>
    /// Flag im LineBeamDataset schreiben
    /// </summary>
    /// <param name="parameterType"></param>
    /// <param name="flagValue"></param>
    /// <param name="on"></param>
    private void setFlags(int parameterType, int flagValue, bool on) {
      foreach (var par in newParameters) {
        if (par.Channel == 1 && par.FunctionIndex == parameterType) {
          if (on) { 
            par.Flags |= flagValue;
          } else {
            par.Flags &= ~flagValue;
          }
        }
      }
    }

    /// <summary>
    /// warten ob aller Parameter gelesen wurden
    /// </summary>
    private void waitForReadback() {
      // Polls every 250 ms and returns only once no delay or gain reports Readback; empty
      // dictionaries return at once.
      while (true) {
        bool ready = false;
        foreach (var par in delays.Values) {
          if (par.Readback) {
            ready = true;
          }
        }
        foreach (var par in gains.Values) {
          if (par.Readback) {
            ready = true;
          }
        }

        if (!ready) {
          break;
        }
        Thread.Sleep(250);
      }
    }

    private void findArrayParameters() {

      waitForReadback();

      double angle = 0;
      double angle2 = 0;
      double shading = 0;
      double waveguide = 0;

      // Speaker count comes from delays, so gains needs the same keys.
      int nSpeakerCnt = delays.Count;

      double spacing = distance;
      // Sized Count+1 with index 0 unused, matching the 1-based loops and the correlation
      // functions.
      double[] pos = new double[nSpeakerCnt + 1];
      double[] sdmes = new double[nSpeakerCnt + 1];
      double[] gainmes = new double[nSpeakerCnt + 1];
      double[] Lg = new double[nSpeakerCnt + 1];

      // Werte aus den Dictionaries in eindimensionale Arrays übertragen
      for (int i = 1; i <= nSpeakerCnt; i++) {
        // Milliseconds to seconds, and dB to a linear power factor, e.g. -3 dB gives about 0.501.
        sdmes[i] = delays[i].Delay / 1000.0;
        gainmes[i] = Math.Pow(10, gains[i].Gain / 10.0);
      }

      double distWg = 0;
      double alpha = Math.PI / nSpeakerCnt;
      double uptilt = 0;
      double delayTime = 0;
      double waveguideSTop = 0;

      double sdmin = 1000;
      // Delay eines Arrayelements mit Min-Wert finden
      for (int i = 1; i <= nSpeakerCnt; i++) {
        if (sdmes[i] < sdmin) {
          sdmin = sdmes[i];

        }
      }

      // Removes the 0.00001 s offset that Calculation adds and converts to ms with one decimal,
      // e.g. sdmin 0.00201 s gives 0.1*round(20) = 2.0.
      waveguideSTop = 0.1 * Math.Round(10000 * (sdmin - 0.00001));

      // Delays um minimalen Arraywert verringern
      for (int i = 1; i <= nSpeakerCnt; i++) {
        // Shifts the smallest measured delay to 0 so only the delay shape is compared.
        sdmes[i] = sdmes[i] - sdmin;
        if (sdmes[i] < 0) {
          sdmes[i] = 0;
        }
      }

      double pre_correlation = 1000000;

      // Scan-Angle-Tabelle erstellen

      for (double i = -40; i <= 40; i += 0.5) {

        // Scan runs -40..40 and steer -90..90 degrees in 0.5 steps, so 161*361 candidates each
        // cost one pass over the speakers.
        for (double j = -90; j <= 90; j += 0.5) {

          delayTime = 0;
          sdmin = 1000;

          pos[1] = 0;

          distWg = 0;

          // Arraydelays per Algorithmus (+gemessener Min-Delay) berechnen und vorher 0-Delay abziehen
          for (int k = 1; k <= nSpeakerCnt; k++) {
            if (k > 1) {
              distWg = spacing;
              // Same scan model as calculateFocusBeam with uniform spacing, e.g. 0.1 m at 30
              // degrees adds 0.1*0.5/340, about 0.000147 s, per speaker.
              delayTime = delayTime + distWg * Math.Sin(2 * Math.PI / 360 * i) / 340;
              pos[k] = delayTime;
            }
          }

          distWg = Math.Abs(spacing);
          for (int k = 1; k <= nSpeakerCnt; k++) {
            // Bow-curve term as in calculateFocusBeam, with the spacing in place of
            // dOptimalSpeakerSpacing.
            uptilt = Math.Sin(alpha * ((k - 0.5))) / 100000;

            pos[k] = pos[k] + (-j / 2 * nSpeakerCnt * distWg * uptilt);

            if (sdmin > pos[k]) {
              sdmin = pos[k];
            }
          }

          // kleinsten Arraydelaywert von allen anderen abziehen
          for (int k = 1; k <= nSpeakerCnt; k++) {
            // Shifted to a minimum of 0 like sdmes, so the comparison ignores a common offset.
            pos[k] = pos[k] - sdmin;
          }

          double loss = correlation(sdmes, pos);

          // Strict less keeps the first best, so ties favour the lowest scan and then the lowest
          // steer angle.
          if (loss < pre_correlation) {
            pre_correlation = loss;
            angle = i;
            angle2 = j;
          }
        }
      }

      bool largeLoss = false;

      // Squared error limit of 1e-9 s² per speaker, about 0.03 ms RMS.
      double correlationMinimum = 0.000000001 * nSpeakerCnt;
      if (pre_correlation > correlationMinimum) {
        largeLoss = true;
      }

      if (!largeLoss) {
        if (angle <= 90 & angle >= -90) {
          setValue(SCANANGLE, angle);
        } else {
          largeLoss = true;
        }

        if (angle2 <= 90 & angle2 >= -90) {
          setValue(STEERANGLE, angle2);
        } else {
          largeLoss = true;
        }

        if (waveguideSTop <= 90 & waveguideSTop >= 0) {
          // Delay offset in ms rounded to two decimals; values outside 0..90 mark the fit as poor.
          setValue(CENTERDOT, 0.01 * Math.Round(100 * waveguideSTop));
        } else {
          largeLoss = true;
        }

        if (angle2 != 0) {
          setFlags(STEERANGLE, CHECKBOXBOWCURVE, true);
        } else {
          setFlags(STEERANGLE, CHECKBOXBOWCURVE, false);
        }

      } else {
        if (angle2 != 0) {
          setFlags(STEERANGLE, CHECKBOXBOWCURVE, true);
        }

        if (largeLoss) {
          // Poor delay fit: scan, steer and offset fall back to 0 with bow curve off.
          setValue(SCANANGLE, 0);
          setValue(STEERANGLE, 0);
          setValue(CENTERDOT, 0);
          setFlags(STEERANGLE, CHECKBOXBOWCURVE, false);
        }
      }

      #region SHADING
      shading = 50;
      double shading_mon = 0;

      pre_correlation = 1000000;

      bool differentGains = false;
      // Shading-Tabelle
      double firstGain = gainmes[1];
      for (int i = 1; i <= nSpeakerCnt; i++) {

        // Exact comparison of the linear gains; any difference starts the shading search.
        if (gainmes[i] != firstGain) {
          // Differing gains mean shading is needed.
          differentGains = true;
        }

      }

      if (!differentGains) {

        // Gleiche Gains => kein Shading nötig
        waveguide = 50;
        shading_mon = firstGain;
        setValue(CENTER, (int)waveguide);
        // Equal gains: center 50, and 0.1*round(100*log10(g)) gives dB to one decimal, e.g. 0.501
        // gives -3.0. Here largeLoss keeps its value from the delay fit.
        setValue(GAIN, 0.1 * Math.Round(100 * Math.Log10(shading_mon)));

        setFlags(STEERANGLE, CHECKBOXWINDOW, false);

      } else { 

        int index = 0;
        // Gain -90..0 dB and center 0..100 in steps of 1 give 91*101 candidates. Each builds the
        // same window as blackmanHarrisWindow, without the split-beam pregain.
        for (int i = -90; i <= 0; i++) {

          for (shading = 0; shading <= 100; shading++) {

            for (index = 1; index <= nSpeakerCnt; index++) {

              // Winkelwerte für cos-Berechnung ermitteln

              double window = nSpeakerCnt * shading / 100;

              // E.g. 8 speakers at 50: indices 1-4 use the left half, and 5-8 are mirrored to
              // positions 4..1.
              int numWindowRight = (int)(nSpeakerCnt - Math.Round(window));

              if (numWindowRight == 0) {
                // A center that rounds to the full count would leave no right window and divide by
                // zero.
                numWindowRight = 1;  // falls am rechten Rand Window=0, setze ein Pseudowindow=1, um bei Nullteilung nicht
              }

              int numWindowLeft = nSpeakerCnt - numWindowRight;

              double windowPosition = 0;

              // mit Hilfe von numWindowRight eigenen alpha für rechten Window-Bereich berechnen
              // /2 da ei rechtem Fenster nur 1/2 Periode eines Cosliniencosinus abgetastet wird
              if (index <= window) {
                if (numWindowLeft == 0) {
                  numWindowLeft = 1;
                }

                alpha = (Math.PI / numWindowLeft) / 2;
                windowPosition = index; // keine punktsymetrische Windows-Verschiebung erforderlich
              } else {
                alpha = (Math.PI / numWindowRight) / 2;
                windowPosition = nSpeakerCnt - index + 1; // Verschiebe Fenster symetrisch zum Punkt 0 
              }

              Lg[index] = 1 *
                (Math.Pow(10, i / 10.0) *
                  1 *
                  (0.42323 - 0.49755 * (Math.Cos(2 * alpha * (2 * windowPosition - 1) / 2)) + 0.07922 * (Math.Cos(4 * alpha * (2 * windowPosition - 1) / 2))));
            }

            // Strict less keeps the first best candidate, lowest gain first.
            double loss = correlation_mult(gainmes, Lg);

            if (loss < pre_correlation) {
              pre_correlation = loss;
              waveguide = shading;
              shading_mon = i;
            }

          }
        }

        largeLoss = false;

        // Limit of 0.001 per speaker in squared log10 units, about 0.32 dB RMS.
        correlationMinimum = 0.001 * nSpeakerCnt;
        if (pre_correlation > correlationMinimum) {
          largeLoss = true;
        }



        if (!largeLoss) {

          if (waveguide <= 100 & waveguide >= 0) {
            setValue(CENTER, (int)waveguide);
          } else {
            largeLoss = true;
          }

          if (shading_mon <= 0 & shading_mon >= -90) {
            setValue(GAIN, shading_mon);
          } else {
            largeLoss = true;
          }

          if (differentGains) {
            setFlags(STEERANGLE, CHECKBOXWINDOW, true);
          } else {
            setFlags(STEERANGLE, CHECKBOXWINDOW, false);
          }
        } else { //>> switch off

          // Poor shading fit: fixed values go into the copies, and largeLoss stays true, so
          // loadParamters is skipped.
          setFlags(STEERANGLE, CHECKBOXWINDOW, false);
          setValue(GAIN, -1.2);
          setValue(CENTER, 49);
        }
      }
      #endregion SHADING

      // largeLoss here comes from the shading fit when gains differ, otherwise from the delay fit.
      if (!largeLoss) {
        loadParamters();
        
      }
    }
        
    /// <summary>
    /// Sum of squared differences over indices 1..Length-1 of dref; dcomp must be at least as long.
    /// </summary>
    private double correlation(double[] dref, double[] dcomp) {
      int dimen = dref.Length - 1;
      double m_temp = 0;

      for (int i = 1; i <= dimen; i++) {
        m_temp = m_temp + (dref[i] - dcomp[i]) * (dref[i] - dcomp[i]);
      }

      return m_temp;
    }

    /// <summary>
    /// Sum of squared log10 ratios, e.g. 0.5 against 0.25 adds log10(2)² ≈ 0.0906. A zero model
    /// value adds 1, and a zero in dref makes the sum infinite.
    /// </summary>
    private double correlation_mult(double[] dref, double[] dcomp) {
      int dimen = dref.Length - 1;
      double m_temp = 0;

      for (int i = 1; i <= dimen; i++) {
        if (dcomp[i] != 0) {
          m_temp = m_temp + Math.Pow(Math.Log10(dref[i] / dcomp[i]), 2);
        } else {
          m_temp = m_temp + 1;
        }
      }

      return m_temp;
    }

    

  }
}
