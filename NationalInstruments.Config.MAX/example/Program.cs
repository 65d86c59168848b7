// Plays the browser page and the desktop host behind window.external for the plug-in library: sets the
// page up from the address given, hands the host's session over and prints what the plug-in makes of it.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using ni.auth.client;

namespace NationalInstruments.Config.MAX.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            HtmlPage.Document = new HtmlDocument(new Uri(args[0]));
            NIAuthenticator.AddAccount("admin", "secret", "SetSystemConfiguration", "Restart");

            ScriptObject external = new ScriptObject();
            external.SetProperty("ConnectSilverlight", new Func<object[], object>(arguments => true));
            external.SetProperty("NIAuthSessionUsername", "admin");
            external.SetProperty("NIAuthSessionPassword", "secret");
            external.SetProperty("NIAuthSessionCookie", "NIAuthSession=3f2a9c; path=/");
            external.SetProperty("RunProxy", new Func<object[], object>(RunProxy));
            HtmlPage.Window.SetProperty("external", external);
            Run();
        }

        private static void Run()
        {
            ExternalHostApp app = ExternalHostApp.Current;
            app.Authenticator.PermissionsChanged += (sender, e) => Console.WriteLine("Permissions: {0} (GetSystemConfiguration: {1})",
                string.Join(", ", e.NewPermissions.Select(permission => permission.Name)), app.Authenticator.HasPermission("GetSystemConfiguration"));
            bool hosted = app.StartExternalCommunication();

            // The host tells the plug-in what it knows of the target.
            DefaultSCS.IsConnected = true;
            DefaultSCS.IsSysWebServerRunning = true;
            DefaultSCS.IsSysWebServerKnown = true;
            Deployment.Current.Dispatcher.Run();

            Console.WriteLine("Target: {0}", app.TargetHostUri);
            Console.WriteLine("Alternates: {0}", string.Join(" ", app.AlternateTargetHostUris.Select(uri => uri.ToString())));
            Console.WriteLine("Last working target: {0}", app.LastWorkingTargetHostUri);
            Console.WriteLine("MAC address: {0}", app.TargetMacAddress);
            Console.WriteLine("Server port: {0}, proxy: {1}", app.SysApiFramework.ServerPort, app.SysApiFramework.UseProxy);
            Console.WriteLine("Hosted: {0}, user: {1}", hosted, app.Authenticator.Username);
        }

        private static ExternalHostApp.ScriptableObject DefaultSCS
        {
            get { return (ExternalHostApp.ScriptableObject)HtmlPage.ScriptableObjects["DefaultSCS"]; }
        }

        /// <summary>
        /// The host answers the first call with a token, then tells the plug-in that data is ready and
        /// answers the next call with the target's reply.
        /// </summary>
        private static object RunProxy(object[] arguments)
        {
            if ((int)arguments[1] == 0)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => DefaultSCS.NotifyNewViewDataAvailable());
                return "1";
            }

            return "<?xml version=\"1.0\"?><Experts><Expert Name=\"network\"/></Experts>";
        }
    }
}
