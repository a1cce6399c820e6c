// Stand-in for the vendor's delivery service and its mail gateway, which can't be had here.
// `mono DeliveryService.exe <port> <data file>` serves on 127.0.0.1 only. Every answer is computed
// from the request and the data file (one customer, its delivery options, and the queues that reach
// each known address); mails handed to the gateway are delivered by their queues and their events
// recorded, for the status calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DeliveryService
{
    public class Service
    {
        private readonly JObject data;
        private readonly Dictionary<string, JArray> events = new Dictionary<string, JArray>();
        private readonly HttpListener listener = new HttpListener();

        public Service(string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public static void Main(string[] args)
        {
            var service = new Service(args.Length > 1 ? args[1] : "service.json");
            service.Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
            Console.WriteLine("Delivery service listening on http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080") + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            JObject answer;
            int code = 200;
            lock (events)
            {
                if (request.HttpMethod == "POST" && path.EndsWith("/outbound"))
                    answer = Deliver(JObject.Parse(new StreamReader(request.InputStream).ReadToEnd()));
                else if ((string)data["accessKey"] != request.Headers["x-access-key"])
                    answer = Fail(code = 401, "bad access key");
                else if (path.EndsWith("/v1/ak/customer/deliveryoptions"))
                    answer = new JObject { ["success"] = true, ["delivery"] = data["delivery"], ["motd"] = data["motd"], ["addin"] = data["addin"] };
                else if (path.EndsWith("/v1/ak/user/deliveryoptions"))
                    answer = new JObject { ["success"] = true, ["delivery"] = new JArray(Options((request.Headers["x-emails"] ?? "").Split(','))) };
                else if (path.EndsWith("/v1/ak/outbound/status"))
                    answer = events.TryGetValue(request.Headers["x-puid"] ?? "", out JArray status)
                        ? new JObject { ["success"] = true, ["status"] = status } : new JObject { ["success"] = false };
                else
                    answer = Fail(code = 404, "not found");
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static JObject Fail(int code, string message)
        {
            return new JObject { ["success"] = false, ["error"] = true, ["message"] = message };
        }

        /// <summary>The customer's options that reach every address given.</summary>
        private IEnumerable<JToken> Options(string[] addresses)
        {
            return data["delivery"].Where(option => addresses.All(a => QueueFor(option["queues"].ToString(), a) != null));
        }

        /// <summary>The first of the queues that reaches the address, or null.</summary>
        private string QueueFor(string queues, string address)
        {
            JToken reaching = data["addresses"][address.Trim().ToLower()];
            return reaching == null ? null : queues.Split(',').Select(q => q.Trim()).FirstOrDefault(q => reaching.Any(r => r.ToString() == q));
        }

        /// <summary>
        /// The gateway: a protected mail goes to each recipient by the first of its queues that reaches
        /// the address. Each recipient's events are recorded together, newest first.
        /// </summary>
        private JObject Deliver(JObject mail)
        {
            JObject headers = (JObject)mail["headers"];
            string uid = (string)headers["X-Vellevio-UID"], queues = (string)headers["X-Vellevio-Queues"] ?? "";
            if ((string)headers["X-Vellevio-Encrypt"] != "true" || string.IsNullOrEmpty(uid))
                return new JObject { ["success"] = true, ["recorded"] = false };
            if (!events.TryGetValue(uid, out JArray list))
                events[uid] = list = new JArray();
            foreach (string recipient in mail["recipients"].Select(r => r.ToString()))
            {
                string queue = QueueFor(queues, recipient);
                if (queue == null)
                {
                    list.Insert(0, Event(recipient, queues.Split(',')[0].Trim() + "_failed", "9", "No queue of '" + queues + "' reaches " + recipient));
                    continue;
                }
                list.Insert(0, Event(recipient, queue + "_queued", "1", "Queued for " + recipient));
                list.Insert(0, Event(recipient, queue + "_sent", "2", "Delivered to " + recipient + " by " + queue));
            }
            return new JObject { ["success"] = true, ["recorded"] = true };
        }

        private static JObject Event(string recipient, string name, string status, string description)
        {
            return new JObject
            {
                ["recipient"] = recipient,
                ["event_name"] = name,
                ["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                ["description"] = description,
                ["im_status"] = status
            };
        }
    }
}
