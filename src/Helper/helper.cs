/*
 * Runs the helper as a WPF application. Any unhandled dispatcher exception is shown in a message
 * box and the process then exits with code 1. LoadOptions builds the helper's settings from two
 * embedded resources: a JSON file with the relay address and display name, and a text file holding
 * the console's public key in Base64.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using MeldeZo.Protocol;

[assembly: System.Reflection.AssemblyTitle("Remote Support")]
[assembly: System.Reflection.AssemblyCompany("MeldeZo")]
[assembly: System.Reflection.AssemblyProduct("Remote Support")]
[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]
[assembly: System.Reflection.AssemblyFileVersion("1.0.0.0")]

namespace MeldeZo.Helper
{
    public partial class App : Application
    {
        public App()
        {
            DispatcherUnhandledException += (_, e) => {
                MessageBox.Show("Remote Support ran into a problem and has to close.\n\n" + e.Exception.Message,
                    "Remote Support", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
                Environment.Exit(1);
            };
        }

        public static HelperOptions LoadOptions()
        {
            // Required throws ArgumentException when relayUrl or displayName is missing, null or
            // empty, so incomplete settings fail while the options are loaded.
            var map = JsonMap.Parse(Resource("support.json"));
            return new HelperOptions {
                RelayUrl = map.Required("relayUrl"),
                DisplayName = map.Required("displayName"),
                ConsolePublicKey = Convert.FromBase64String(Encoding.ASCII.GetString(Resource("console.pub")).Trim())
            };
        }

        /// <summary>
        /// Copies the whole named manifest resource into memory and returns its bytes.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (var stream = typeof(App).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
        }
    }
}

namespace MeldeZo.Helper
{
    public sealed class HelperOptions
    {
        public string RelayUrl { get; set; } = "";
        public byte[] ConsolePublicKey { get; set; } = Array.Empty<byte>();
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// LoadOptions never sets this, so it keeps the shared default of two minutes from Limits.
        /// </summary>
        public TimeSpan ResumeWindow { get; set; } = Limits.ResumeWindow;
    }
}
