/*
 * Points XDG_CONFIG_HOME at a fresh temporary folder and builds a Host in dev mode. It then checks
 * that the model file was copied under the dev-mode path and that device 1 loads. After that it
 * edits the model's default simulation frequency, and a new LineDataSet reads the edited file. The
 * finally block resets the private static devMode field to false, restores the variable and
 * deletes the folder, so that later tests don't read models from it.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Calderix.Focus.Tests
{
    public class DevModeTests
    {
        [Fact]
        public void DevModeCopiesTheModelsAndReadsThemFromTheFolder()
        {
            // The application-data folder is pointed at a temporary folder, away from the user's.
            string config = Path.Combine(Path.GetTempPath(), "focus-devmode-" + Guid.NewGuid().ToString("N"));
            string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            FieldInfo devMode = typeof(FlnXmlResources).GetField("devMode", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // The dev-mode path has to follow the variable set just above it, or the model
                // copy would land in the user's own folder.
                Assert.StartsWith(config, FlnXmlResources.GetDevModePath());
                using (Host host = new Host(true, 1))
                {
                    string model = Path.Combine(FlnXmlResources.GetDevModePath(), "fln", "fln0100.xml");
                    Assert.True(File.Exists(model));
                    Assert.Contains(1, host.Panel.GetFocusDeviceList(false).Keys);

                    File.WriteAllText(model, File.ReadAllText(model).Replace("default_sim_freq=\"1800\"", "default_sim_freq=\"900\""));
                    // The 900 is only seen if each new data set reads the model file again rather
                    // than reusing what was loaded earlier.
                    Assert.Equal(900, new LineDataSet(0x0100).DefaultSimFreq);
                }
            }
            finally
            {
                devMode.SetValue(null, false);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
                if (Directory.Exists(config))
                    Directory.Delete(config, true);
            }
        }
    }
}
