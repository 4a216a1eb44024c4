// Stand-in for the loyalty rewards server that DorroDor pairs with and watches. The real server
// cannot be had here; this small replacement is written from DorroDor's own calls in src/ and
// does their work for real: pairing by the counter code, device tokens, the long-poll wait,
// lookups, check-ins, visits, rewards, cool-downs and an owner page where customers check in.
// It keeps everything in memory, so a restart forgets every pairing and customer.
// Run: mono RewardsServer.exe rewards.ini
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RewardsStandIn
{
    public class RewardsServer
    {
        public class Customer
        {
            public string Phone, Name = "";
            public int Visits;
            public double Spent, Progress;
            public DateTime CooldownUntil = DateTime.MinValue;
        }

        public class Checkin
        {
            public long Id;
            public Customer Customer;
            public bool Open = true;
        }

        class Refused : Exception
        {
            public int Status;
            public Refused(int status, string msg) : base(msg) { Status = status; }
        }

        public readonly Dictionary<string, string> Settings;
        public readonly Dictionary<string, string> Devices = new Dictionary<string, string>();   // token -> label
        public readonly Dictionary<string, Customer> Customers = new Dictionary<string, Customer>();
        public readonly List<Checkin> Checkins = new List<Checkin>();
        public int Asked;                                   // /api/pc/ requests received so far
        readonly object gate = new object();
        readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);
        int changes;
        HttpListener listener;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public RewardsServer(Dictionary<string, string> settings) { Settings = settings; }

        public static Dictionary<string, string> Read(string path)
        {
            var d = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        static void Main(string[] args)
        {
            var s = new RewardsServer(Read(args.Length > 0 ? args[0] : "rewards.ini"));
            s.Start();
            Console.WriteLine("Rewards stand-in on " + s.Url + "/owner - counter code " + s.Setting("code"));
            Thread.Sleep(Timeout.Infinite);
        }

        public string Setting(string k) { string v; return Settings.TryGetValue(k, out v) ? v : ""; }
        public int Port { get { return int.Parse(Setting("port")); } }
        public string Url { get { return "http://127.0.0.1:" + Port; } }
        double Need { get { return double.Parse(Setting("need"), CultureInfo.InvariantCulture); } }
        string Stamp { get { return run + "-" + changes; } }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            var l = listener;
            new Thread(delegate()
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = l.GetContext(); } catch { return; }
                    new Thread(delegate() { Handle(ctx); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        void Changed() { changes++; Monitor.PulseAll(gate); }

        void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            string body, type = "application/json";
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                if (path == "/owner" || path == "/owner/checkin")
                {
                    if (ctx.Request.HttpMethod == "POST")
                    {
                        var f = Form(text);
                        string name = Get(f, "name").Trim();
                        lock (gate)
                        {
                            var c = Find(Get(f, "phone"));
                            if (name != "") c.Name = name;
                            Open(c);
                        }
                        ctx.Response.Redirect("/owner");
                        status = 303; body = "";
                    }
                    else { body = Owner(); type = "text/html; charset=utf-8"; }
                }
                else
                {
                    var q = text == "" ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(text);
                    body = Json.Serialize(Api(path, q, ctx.Request));
                }
            }
            catch (Refused r)
            {
                status = r.Status;
                body = Json.Serialize(new Dictionary<string, object> { { "error", r.Message } });
            }
            catch (Exception e)
            {
                status = 400;
                body = Json.Serialize(new Dictionary<string, object> { { "error", "Bad request: " + e.Message } });
            }
            try
            {
                var data = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            catch { }   // the client went away
        }

        object Api(string path, Dictionary<string, object> q, HttpListenerRequest req)
        {
            if (path == "/api/pair")
            {
                if (Get(q, "code") != Setting("code")) throw new Refused(403, "Wrong counter code. Get it from the owner page.");
                string token = Guid.NewGuid().ToString("N");
                lock (gate) Devices[token] = Get(q, "label");
                return new Dictionary<string, object> { { "token", token }, { "store", Setting("store") }, { "counter", Setting("counter") } };
            }
            lock (gate)
            {
                if (path.StartsWith("/api/pc/")) Asked++;
                if (!path.StartsWith("/api/pc/") || !Devices.ContainsKey(req.Headers["X-Device-Token"] ?? ""))
                    throw new Refused(401, "This computer is not paired. Pair it again with the counter code.");
            }
            switch (path)
            {
                case "/api/pc/wait": return Wait(req.QueryString["have"] ?? "");
                case "/api/pc/lookup":
                    lock (gate) return View(Open(Find(Get(q, "phone"))));
                case "/api/pc/save":
                    lock (gate)
                    {
                        var ck = Take(q);
                        var c = ck.Customer;
                        if (q.ContainsKey("rewardGiven") && (bool)q["rewardGiven"] && c.Progress >= Need) c.Progress -= Need;
                        if (DateTime.Now >= c.CooldownUntil)
                        {
                            double total = Convert.ToDouble(q["total"], CultureInfo.InvariantCulture);
                            c.Visits++;
                            c.Spent += total;
                            c.Progress += Setting("mode") == "spend" ? total : 1;
                            c.CooldownUntil = DateTime.Now.AddMinutes(double.Parse(Setting("cooldownMinutes"), CultureInfo.InvariantCulture));
                        }
                        return new Dictionary<string, object> { { "ok", true } };
                    }
                case "/api/pc/cancel":
                    lock (gate) { Take(q); return new Dictionary<string, object> { { "ok", true } }; }
            }
            throw new Refused(404, "Unknown address " + path);
        }

        // Answers at once when the client's stamp is old; else holds the request until the state
        // changes or about 25 s pass.
        object Wait(string have)
        {
            lock (gate)
            {
                var until = DateTime.UtcNow.AddSeconds(25);
                while (have == Stamp && DateTime.UtcNow < until) Monitor.Wait(gate, until - DateTime.UtcNow);
                var open = Checkins.LastOrDefault(k => k.Open);
                return new Dictionary<string, object>
                {
                    { "stamp", Stamp },
                    { "checkin", open == null ? null : View(open) },
                    { "rules", new Dictionary<string, object> { { "store", Setting("store") }, { "counter", Setting("counter") },
                        { "reward", Setting("reward") }, { "mode", Setting("mode") }, { "need", Need } } }
                };
            }
        }

        public Customer Find(string phone)
        {
            Customer c;
            if (phone.Length != 10 || !phone.All(char.IsDigit)) throw new Refused(400, "Type a 10-digit phone number.");
            if (!Customers.TryGetValue(phone, out c)) Customers[phone] = c = new Customer { Phone = phone };
            return c;
        }

        Checkin Open(Customer c)
        {
            var ck = new Checkin { Id = Checkins.Count + 1, Customer = c };
            Checkins.Add(ck);
            Changed();
            return ck;
        }

        // Closes the open check-in that the request names.
        Checkin Take(Dictionary<string, object> q)
        {
            long id = Convert.ToInt64(q.ContainsKey("checkinId") ? q["checkinId"] : 0);
            var ck = Checkins.FirstOrDefault(k => k.Id == id);
            if (ck == null || !ck.Open) throw new Refused(409, "This check-in is already closed.");
            ck.Open = false;
            Changed();
            return ck;
        }

        Dictionary<string, object> View(Checkin ck)
        {
            var c = ck.Customer;
            double need = Need;
            return new Dictionary<string, object>
            {
                { "checkinId", ck.Id }, { "phone", c.Phone }, { "name", c.Name }, { "isNew", c.Visits == 0 },
                { "visits", c.Visits }, { "spent", c.Spent }, { "mode", Setting("mode") }, { "reward", Setting("reward") },
                { "need", need }, { "have", c.Progress }, { "left", Math.Max(0, need - c.Progress) },
                { "ready", c.Progress >= need }, { "askTotal", Setting("askTotal") == "true" },
                { "cooldownUntil", DateTime.Now < c.CooldownUntil ? c.CooldownUntil.ToString("s", CultureInfo.InvariantCulture) : "" }
            };
        }

        string Owner()
        {
            Func<object, string> h = o => WebUtility.HtmlEncode(Convert.ToString(o, CultureInfo.InvariantCulture));
            var sb = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>Owner page</title></head><body>");
            lock (gate)
            {
                sb.Append("<h1>" + h(Setting("store")) + "</h1><p>Counter: " + h(Setting("counter")) +
                          "<br>Counter code to pair with: <b>" + h(Setting("code")) + "</b><br>Reward: " + h(Setting("reward")) + "</p>");
                sb.Append("<h2>Paired computers</h2><ul>");
                foreach (var d in Devices.Values) sb.Append("<li>" + h(d) + "</li>");
                sb.Append("</ul><h2>Check in a customer</h2><form method=\"post\" action=\"/owner/checkin\">" +
                          "Phone <input name=\"phone\" maxlength=\"10\"> Name <input name=\"name\"> <button>Check in</button></form>");
                sb.Append("<h2>Customers</h2><table border=\"1\"><tr><th>Phone</th><th>Name</th><th>Visits</th><th>Spent</th><th>Progress</th></tr>");
                foreach (var c in Customers.Values)
                    sb.Append("<tr><td>" + h(c.Phone) + "</td><td>" + h(c.Name) + "</td><td>" + c.Visits + "</td><td>" +
                              c.Spent.ToString("0.00", CultureInfo.InvariantCulture) + "</td><td>" + h(c.Progress) + " of " + h(Need) + "</td></tr>");
            }
            return sb.Append("</table></body></html>").ToString();
        }

        static Dictionary<string, object> Form(string text)
        {
            var d = new Dictionary<string, object>();
            foreach (var part in text.Split('&'))
            {
                int i = part.IndexOf('=');
                if (i > 0) d[WebUtility.UrlDecode(part.Substring(0, i))] = WebUtility.UrlDecode(part.Substring(i + 1));
            }
            return d;
        }

        static string Get(Dictionary<string, object> d, string k)
        {
            object o;
            return d.TryGetValue(k, out o) && o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : "";
        }
    }
}
