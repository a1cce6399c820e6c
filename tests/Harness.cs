using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using DorreBex;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorreBex.Tests
{
    /// <summary>
    /// The add-in as Outlook runs it: the real AddinModule connected to the stand-in Outlook, with its
    /// HKCU settings pointing at the delivery service stand-in on a free loopback port.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const string AccessKey = "demo-access-key";
        public static readonly string Url;
        private static readonly DeliveryService.Service service;

        static Session()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            int port = FreePort();
            service = new DeliveryService.Service(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.json"));
            service.Start(port);
            Url = "http://127.0.0.1:" + port + "/api";
        }

        public readonly Microsoft.Office.Interop.Outlook.Application App;
        public readonly AddinModule Module;

        public Session(string accessKey = AccessKey, string url = null, bool askForAllMails = false, bool sendAllMailsSecure = false)
        {
            Settings(("URL", url ?? Url), ("AskForAllMails", askForAllMails), ("SendAllMailsSecure", sendAllMailsSecure));
            if (accessKey != null)
                Settings(("AccessKey", accessKey));
            App = new Microsoft.Office.Interop.Outlook.Application { Gateway = Url.Replace("/api", "/outbound") };
            Module = new AddinModule();
            Module.OnConnection(App);
            Module.OnStartupComplete();
            App.Activate();
            // The customer's options arrive asynchronously, then the captions are set.
            if (accessKey != null)
                Until(() => Module.User.MOTD != null || Module.User.LatestAddinInfo != null);
            Thread.Sleep(100);
        }

        public static void Settings(params (string name, object value)[] values)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DorreBex"))
                foreach (var (name, value) in values)
                    key.SetValue(name, value);
        }

        public static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        /// <summary>The user answers the next message box, shown on any thread, with its default button; false when none opens.</summary>
        public static Task<bool> AnswerMessageBox()
        {
            return Task.Run(() =>
            {
                Form box = null;
                Until(() => (box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
                box?.Invoke(new MethodInvoker(box.Close));
                return box != null;
            });
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Caption(string type)
        {
            return Module.RibbonControls.First(c => c.GetType().Name == type).Caption;
        }

        public ADXRibbonButton Ribbon(string caption)
        {
            return Module.RibbonControls.OfType<ADXRibbonButton>().First(c => c.Caption == caption);
        }

        /// <summary>The compose pane of the open inspector, else of the explorer.</summary>
        public ComposeForm Pane
        {
            get { return (ComposeForm)Module.adxOlFormsCollectionItem1.GetForm((object)App.OpenInspector ?? App.ActiveExplorer()); }
        }

        public StatusForm StatusLine
        {
            get { return (StatusForm)Module.adxOlFormsCollectionItem2.GetForm(App.ActiveExplorer()); }
        }

        public static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static object Property(MailItem mail, string name)
        {
            return mail.UserProperties.Find(name)?.Value;
        }

        public static string Header(MailItem mail, string name)
        {
            return Microsoft.Office.Interop.Outlook.Application.Headers(mail).TryGetValue(name, out object value) ? (string)value : null;
        }

        public void Dispose()
        {
            Module.OnBeginShutdown();
            foreach (ADXOlForm form in Module.adxOlFormsCollectionItem1.Forms.Concat(Module.adxOlFormsCollectionItem2.Forms).ToArray())
                form.Dispose();
            Module.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\DorreBex", false);
        }
    }

    /// <summary>A server on a free loopback port that answers every request with one status and body.</summary>
    public sealed class FixedServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public FixedServer(int status, string body)
        {
            int port = Session.FreePort();
            Url = "http://127.0.0.1:" + port + "/api";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }
                catch (System.Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }
    }
}
