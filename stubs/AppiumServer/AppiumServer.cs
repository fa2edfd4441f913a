// Stand-in for an Appium server and the Android phone it drives: the app
// com.example.dorbelor.test2 (MainActivity) and, a second after its link is tapped, WeChat's
// web view.
// It answers the W3C WebDriver and Appium commands that androidTest sends, on 127.0.0.1.
// One server is one phone; the phone's state lasts across sessions.
// Arguments: port (default 4723), screen width and height (default 1080 1920).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace AppiumServer
{
    public class AppiumServer
    {
        public const string Native = "NATIVE_APP";
        public const string WebView = "WEBVIEW_com.tencent.mm:tools";
        const string App = "com.example.dorbelor.test2:id/";
        public static readonly string[] Prizes = { "SSR 竜騎士", "SR 魔法使い", "R 戦士", "N スライム" };

        class Element
        {
            public string Id, Context, Name;
        }

        readonly HttpListener listener = new HttpListener();
        readonly List<Element> elements = new List<Element>();
        readonly Random random = new Random();
        readonly int width, height;
        DateTime webViewAt = DateTime.MaxValue;   // when the linked page's web view has loaded
        bool webViewOpen => DateTime.Now >= webViewAt;

        // What the phone went through, for a person's console and for tests.
        public readonly List<string> Sessions = new List<string>();          // "begin <id>" and "end <id>", in order
        public readonly List<JsonObject> Capabilities = new List<JsonObject>(); // one per session begun
        public readonly List<string> Contexts = new List<string>();           // contexts entered
        public readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        public readonly Dictionary<string, int> Taps = new Dictionary<string, int>();
        public readonly List<int> KeyCodes = new List<int>();
        public readonly List<string> Activities = new List<string>();         // activities started
        string context = Native;

        public AppiumServer(int port, int width, int height)
        {
            this.width = width;
            this.height = height;
            foreach (var name in new[] { "textlink", "button01", "inputText", "ViolationTest", "gachabutton", "gachadescription" })
            {
                Add(Native, App + name);
            }
            Add(WebView, "comments");
            Add(WebView, "i am a link");
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        void Add(string context, string name)
        {
            elements.Add(new Element { Id = "element-" + elements.Count, Context = context, Name = name });
            Texts[name] = "";
            Taps[name] = 0;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext http;
                    try
                    {
                        http = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;   // Stop closed the listener
                    }
                    Handle(http);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext http)
        {
            string body = new System.IO.StreamReader(http.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = http.Request.Url.AbsolutePath;
            int at = path.IndexOf("/session", StringComparison.Ordinal);
            // Any session id in the path is accepted, even one already deleted, unlike Appium,
            // which answers a command on an unknown or ended session with an invalid session id
            // error.
            string[] route = at < 0 ? new string[0] : path.Substring(at + 1).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var request = body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null;
            int status = 200;
            JsonNode value;
            lock (this)
            {
                try
                {
                    value = Route(http.Request.HttpMethod, route, request);
                }
                catch (WebDriverError e)
                {
                    status = 404;
                    value = new JsonObject { ["error"] = e.Error, ["message"] = e.Message, ["stacktrace"] = "" };
                }
            }
            Console.WriteLine("{0} {1} {2} -> {3}", http.Request.HttpMethod, path, body, status);
            byte[] answer = Encoding.UTF8.GetBytes(new JsonObject { ["value"] = value }.ToJsonString());
            http.Response.StatusCode = status;
            http.Response.ContentType = "application/json; charset=utf-8";
            http.Response.ContentLength64 = answer.Length;
            http.Response.OutputStream.Write(answer, 0, answer.Length);
            http.Response.Close();
        }

        class WebDriverError : Exception
        {
            public readonly string Error;
            public WebDriverError(string error, string message) : base(message)
            {
                Error = error;
            }
        }

        JsonNode Route(string method, string[] r, JsonObject request)
        {
            // Element commands are routed without their element id: "POST element/click".
            string command = method + " " + (r.Length == 5 && r[2] == "element" ? "element/" + r[4] : string.Join("/", r.Skip(2)));
            if (r.Length == 1 && method == "POST")
            {
                return NewSession(request);
            }
            if (r.Length < 2)
            {
                throw new WebDriverError("unknown command", command);
            }
            switch (command)
            {
                case "DELETE ":
                    Sessions.Add("end " + r[1]);
                    return null;
                case "GET window/rect":
                    return new JsonObject { ["x"] = 0, ["y"] = 0, ["width"] = width, ["height"] = height };
                case "POST element":
                case "POST elements":
                    var found = Find((string)request["using"], (string)request["value"]);
                    if (r[2] == "elements")
                    {
                        return new JsonArray(found.Select(Reference).ToArray());
                    }
                    if (found.Count == 0)
                    {
                        throw new WebDriverError("no such element", "no element " + request["value"] + " in " + context);
                    }
                    return Reference(found[0]);
                case "POST element/click":
                    Click(ElementOf(r[3]).Name);
                    return null;
                case "POST element/clear":
                    Texts[ElementOf(r[3]).Name] = "";
                    return null;
                case "POST element/value":
                    Texts[ElementOf(r[3]).Name] += (string)request["text"];
                    return null;
                case "GET element/text":
                    return Texts[ElementOf(r[3]).Name];
                case "GET contexts":
                    return new JsonArray(webViewOpen ? new JsonNode[] { Native, WebView } : new JsonNode[] { Native });
                case "POST context":
                    string name = (string)request["name"];
                    if (name != Native && !(name == WebView && webViewOpen))
                    {
                        throw new WebDriverError("no such context", "no context " + name);
                    }
                    context = name;
                    Contexts.Add(name);
                    return null;
                case "POST appium/device/press_keycode":
                    KeyCodes.Add((int)request["keycode"]);
                    return null;
                case "POST appium/device/start_activity":
                    Activities.Add((string)request["appActivity"]);   // the context stays as it is
                    return null;
            }
            throw new WebDriverError("unknown command", command);
        }

        JsonNode NewSession(JsonObject request)
        {
            var sent = new JsonObject();
            var caps = request?["capabilities"];
            // Only the first firstMatch entry is merged over alwaysMatch and nothing is validated,
            // unlike a W3C server, which checks capabilities and tries each firstMatch entry in
            // turn.
            foreach (var part in new[] { caps?["alwaysMatch"], caps?["firstMatch"]?[0] })
            {
                foreach (var pair in part as JsonObject ?? new JsonObject())
                {
                    sent[pair.Key] = pair.Value?.DeepClone();
                }
            }
            string id = Guid.NewGuid().ToString("N");
            Sessions.Add("begin " + id);
            Capabilities.Add(sent);
            context = Native;
            return new JsonObject { ["sessionId"] = id, ["capabilities"] = sent.DeepClone() };
        }

        // "css selector" values are "#" and the id with CSS backslash escapes.
        List<Element> Find(string strategy, string value)
        {
            if (strategy == "css selector" && value.StartsWith("#"))
            {
                value = System.Text.RegularExpressions.Regex.Replace(value.Substring(1), @"\\(.)", "$1");
            }
            else if (strategy != "id")
            {
                // Any other strategy, such as xpath or accessibility id, finds nothing in this
                // stub, unlike Appium, which supports those strategies.
                return new List<Element>();
            }
            return elements.Where(e => e.Context == context && e.Name == value).ToList();
        }

        static JsonNode Reference(Element e)
        {
            return new JsonObject { ["element-6066-11e4-a52e-4f735466cecf"] = e.Id };
        }

        Element ElementOf(string id)
        {
            return elements.FirstOrDefault(e => e.Id == id) ?? throw new WebDriverError("no such element", "no element " + id);
        }

        void Click(string name)
        {
            Taps[name]++;
            if (name == App + "textlink")
            {
                webViewAt = DateTime.Now.AddSeconds(1);
                Texts["comments"] = "";
            }
            if (name == App + "gachabutton")
            {
                Texts[App + "gachadescription"] = Prizes[random.Next(Prizes.Length)];
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4723;
            var server = new AppiumServer(port, args.Length > 2 ? int.Parse(args[1]) : 1080, args.Length > 2 ? int.Parse(args[2]) : 1920);
            server.Start();
            Console.WriteLine("Appium stand-in on http://127.0.0.1:{0}/ (screen {1}x{2}); Ctrl+C stops it", port, server.width, server.height);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
