// Stand-in for a backend system, which cannot be had here. A small HTTP server on loopback that
// does the backend's part of the client protocol for real, from its data file (data/backend.xml):
// it checks user and password (basic authentication) against its users, answers the system info
// from its own host, port, client and system id, serves each user's navigation tree (the trees of
// the user's roles, the menu, the user's favorites menu, the personalization and the help tree),
// resolves a URL to its node (with the node's mode, when its data names one) and lists its search
// providers. Requests: <path>~api/getsysteminfo,
// <path>~api/getnavigationtree, <path>~api/resolvesystemalias?url=..., <path>~api/getsearchproviders.
// Start: mono backend.exe [port] [data file]; the port defaults to the data file's port attribute.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Backend
{
    public class BackendServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly XElement _data;
        private readonly string _path;

        public BackendServer(int port, string dataFile)
        {
            _data = XElement.Load(dataFile);
            Port = port > 0 ? port : (int)_data.Attribute("port");
            _path = (string)_data.Attribute("path");
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + _path);
            _listener.Prefixes.Add("http://localhost:" + Port + _path);
        }

        public int Port { get; }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port + _path; }
        }

        public static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "backend.xml");
            using (var server = new BackendServer(args.Length > 0 ? int.Parse(args[0]) : 0, dataFile))
            {
                server.Start();
                Console.WriteLine("Backend listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                XElement user = Authenticate(context.Request);
                if (user == null)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"backend\"");
                    return;
                }

                string key = context.Request.Url.AbsolutePath.Substring(_path.Length);
                XElement answer;
                switch (key)
                {
                    case "~api/getsysteminfo":
                        answer = SystemInfo(user, context.Request);
                        break;
                    case "~api/getnavigationtree":
                        answer = NavigationTree(user);
                        break;
                    case "~api/resolvesystemalias":
                        answer = Resolve(user, context.Request.QueryString["url"]);
                        break;
                    case "~api/getsearchproviders":
                        answer = new XElement("searchProviders", _data.Elements("searchProvider").Select(p =>
                            new XElement("provider", p.Attributes(), new XAttribute("url", Absolute((string)p.Attribute("path"))))));
                        break;
                    default:
                        response.StatusCode = 404;
                        return;
                }

                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                response.ContentType = "text/xml; charset=utf-8";
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// The user whose name and password the request carries; null when they are wrong.
        /// </summary>
        private XElement Authenticate(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
            {
                return null;
            }
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            return _data.Elements("user").FirstOrDefault(u =>
                string.Equals((string)u.Attribute("name"), credentials[0], StringComparison.OrdinalIgnoreCase)
                && credentials.Length == 2 && (string)u.Attribute("password") == credentials[1]);
        }

        private string Host
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        private string Absolute(string path)
        {
            return path == null || path.Contains("://") ? path : Host + path;
        }

        private XElement SystemInfo(XElement user, HttpListenerRequest request)
        {
            string client = request.QueryString["sap-client"] ?? (string)_data.Attribute("client");
            string language = request.QueryString["sap-language"] ?? (string)user.Attribute("language") ?? "EN";
            Func<string, string, XElement> param = (name, value) => new XElement("param", new XAttribute("name", name), new XAttribute("value", value ?? ""));
            return new XElement("systemInfo",
                new XAttribute("systemId", (string)_data.Attribute("systemId")),
                new XAttribute("client", client),
                new XAttribute("language", language),
                new XAttribute("baseUrl", BaseUrl),
                param("HOST", Host),
                param("SERVER", Host),
                param("PROT_HOST_PORT", Host),
                param("SYSTEM_HOST", request.Url.Host),
                param("SYSTEM_PORT", Port.ToString()),
                param("SYSTEM_PROTOCOL", "http"),
                param("SYSTEM_INSTANCE", (string)_data.Attribute("instance")),
                param("SYSTEM_USER", ((string)user.Attribute("name")).ToUpperInvariant()),
                param("SYSTEM_USER_FULLNAME", (string)user.Attribute("fullName")),
                param("APP_SERVER_NAME", "127.0.0.1_" + _data.Attribute("systemId") + "_" + _data.Attribute("instance")),
                param("APP_SERVER_URL", Host + (string)_data.Attribute("webgui")),
                param("APP_SERVER_WEB_URI", BaseUrl),
                param("CONTEXT_ROOT", (string)_data.Attribute("webgui")),
                param("CLIENT", client),
                param("SERVICE", (string)_data.Attribute("instance")),
                new XElement("whitelist", _data.Elements("whitelist").Select(w => new XElement("url", Absolute((string)w.Attribute("url"))))));
        }

        /// <summary>
        /// The trees the user sees: the nodes of the user's roles, the menu, the user's favorites,
        /// the personalization and the help; node URLs are made absolute on this server.
        /// </summary>
        private XElement NavigationTree(XElement user)
        {
            string[] roles = ((string)user.Attribute("roles") ?? "").Split(',');
            return new XElement("navigationTree",
                new XElement("roles", _data.Elements("role").Where(r => roles.Contains((string)r.Attribute("name")))
                    .SelectMany(r => r.Elements("node").Select(n => Node(n, (string)r.Attribute("name"))))),
                new XElement("menu", (_data.Element("menu")?.Elements("node") ?? Enumerable.Empty<XElement>()).Select(n => Node(n, null))),
                new XElement("favorites", (user.Element("favorites")?.Elements("node") ?? Enumerable.Empty<XElement>()).Select(n => Node(n, null))),
                new XElement("personalization", (_data.Element("personalization")?.Elements("node") ?? Enumerable.Empty<XElement>()).Select(n => Node(n, null))),
                new XElement("help", (_data.Element("help")?.Elements("node") ?? Enumerable.Empty<XElement>()).Select(n => Node(n, null))));
        }

        private XElement Node(XElement node, string role)
        {
            var copy = new XElement(node.Name, node.Attributes().Where(a => a.Name != "url"));
            if (node.Attribute("url") != null)
            {
                copy.SetAttributeValue("url", Absolute((string)node.Attribute("url")));
            }
            if (role != null && node.Name == "node")
            {
                copy.SetAttributeValue("role", role);
            }
            copy.Add(node.Elements().Select(child => Node(child, role)));
            return copy;
        }

        /// <summary>
        /// The node of the user's trees whose URL the given URL names (its path and query); the
        /// URL itself when there is none.
        /// </summary>
        private XElement Resolve(XElement user, string url)
        {
            Uri target;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out target))
            {
                return new XElement("resolved");
            }
            XElement node = NavigationTree(user).Descendants("node").FirstOrDefault(n =>
            {
                Uri nodeUrl;
                return Uri.TryCreate((string)n.Attribute("url"), UriKind.Absolute, out nodeUrl)
                    && nodeUrl.PathAndQuery.Equals(target.PathAndQuery, StringComparison.OrdinalIgnoreCase);
            });
            return node == null
                ? new XElement("resolved", new XAttribute("url", url))
                : new XElement("resolved", new XAttribute("url", (string)node.Attribute("url")), new XAttribute("nodeId", (string)node.Attribute("id")),
                    new XAttribute("type", (string)node.Attribute("type") ?? ""), node.Attribute("mode"));
        }
    }
}
