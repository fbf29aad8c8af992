// Stand-in for Microsoft sign-in and Graph OneNote, which this machine cannot reach: an HTTP server on
// 127.0.0.1 ("GraphServer.exe PORT [ACCOUNT]"). Sign-in (.../oauth2/v2.0/authorize, .../token): the one
// account signs in at once, the authorize step redirecting back with a code that the token step trades for
// an access token and an ID token naming the account. Graph (any root ending in /onenote, e.g.
// http://127.0.0.1:PORT/v1.0/me/onenote): POST .../pages?sectionName=S creates a page from XHTML, GET
// .../pages lists them, GET/PATCH .../pages/{id}/content reads or changes a page (multipart "Commands"
// appending to the body, with its images); every Graph call needs "Authorization: Bearer" and a token it
// issued. It keeps the pages it is sent, in memory, and prints a line for each write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphServer
{
    public class Page
    {
        public string Id, Title, Section, Body = "";
        public DateTime Created = DateTime.UtcNow;
        public Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>();

        public string Html
        {
            get { return "<html><head><title>" + Title + "</title></head><body>" + Body + "</body></html>"; }
        }
    }

    public class Server : IDisposable
    {
        public readonly string Account;
        public readonly int Port;
        public readonly List<Page> Pages = new List<Page>();
        private readonly HashSet<string> codes = new HashSet<string>(), tokens = new HashSet<string>();
        private readonly HttpListener listener = new HttpListener();

        public Server(int port, string account = "user@localhost")
        {
            Account = account;
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Next, null);
        }

        public static void Main(string[] args)
        {
            using (new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : "user@localhost"))
            {
                Console.WriteLine("Sign-in and Graph OneNote on http://127.0.0.1:" + args[0] + "/ (Ctrl+C to stop)");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>Forgets every token issued: later Graph calls are refused until a new sign-in.</summary>
        public void Revoke()
        {
            lock (Pages)
                tokens.Clear();
        }

        private void Next(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Next, null);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                lock (Pages)
                    Answer(context.Request, context.Response);
            }
            catch (Exception ex)
            {
                Reply(context.Response, 500, Error("500", ex.Message));
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            // Signs the one account in with no prompt and redirects to whatever redirect_uri is
            // given, unlike Microsoft sign-in, which checks it against the app's registration.
            if (path.EndsWith("/oauth2/v2.0/authorize"))
            {
                string code = Guid.NewGuid().ToString("N");
                codes.Add(code);
                response.Redirect(request.QueryString["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(request.QueryString["state"] ?? ""));
                response.Close();
                return;
            }
            var raw = new MemoryStream();
            request.InputStream.CopyTo(raw);
            string body = Encoding.UTF8.GetString(raw.ToArray());
            if (path.EndsWith("/oauth2/v2.0/token"))
            {
                var form = HttpUtility.ParseQueryString(body);
                // Only the authorization_code grant is accepted, and client_id, redirect_uri and
                // any PKCE verifier go unchecked, unlike Microsoft sign-in; no refresh token is
                // ever issued.
                if (form["grant_type"] != "authorization_code" || !codes.Remove(form["code"] ?? ""))
                {
                    Reply(response, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "unknown or used code" });
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                Console.WriteLine(Account + " signed in (client " + form["client_id"] + ")");
                string claims = JsonConvert.SerializeObject(new JObject
                {
                    ["preferred_username"] = Account, ["name"] = Account, ["oid"] = Guid.NewGuid().ToString(), ["tid"] = "common",
                    ["aud"] = form["client_id"], ["iss"] = request.Url.GetLeftPart(UriPartial.Authority)
                });
                // The ID token is unsigned (alg none) and its tid is a fixed string, unlike
                // Microsoft's signed tokens; expires_in says 3600, but tokens here last until
                // Revoke.
                Reply(response, 200, new JObject
                {
                    ["token_type"] = "Bearer", ["scope"] = form["scope"], ["expires_in"] = 3600, ["access_token"] = token,
                    ["id_token"] = Base64Url("{\"alg\":\"none\"}") + "." + Base64Url(claims) + "."
                });
                return;
            }
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            {
                Reply(response, 401, Error("40001", "The request does not contain a valid authentication token."));
                return;
            }
            string root = request.Url.GetLeftPart(UriPartial.Authority) + path.Substring(0, path.IndexOf("/pages") < 0 ? path.Length : path.IndexOf("/pages"));
            Match pageUrl = Regex.Match(path, "/pages/([^/]+)(/content)?$");
            if (path.EndsWith("/pages") && request.HttpMethod == "GET")
            {
                // Every page is listed in one response, with no paging or query options, unlike
                // Graph.
                Reply(response, 200, new JObject { ["value"] = new JArray(Pages.Select(p => Describe(p, root))) });
            }
            else if (path.EndsWith("/pages") && request.HttpMethod == "POST")
            {
                // A multipart POST is read as plain text, so its images are not kept, unlike
                // Graph.
                var page = new Page
                {
                    Id = "1-" + Guid.NewGuid().ToString("N"),
                    Title = HttpUtility.HtmlDecode(Regex.Match(body, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value),
                    Section = request.QueryString["sectionName"] ?? "Quick Notes",
                    Body = Regex.Match(body, "<body[^>]*>(.*)</body>", RegexOptions.Singleline).Groups[1].Value
                };
                Pages.Add(page);
                Console.WriteLine("page \"" + page.Title + "\" created in section \"" + page.Section + "\": " + page.Id);
                Reply(response, 201, Describe(page, root));
            }
            else if (!pageUrl.Success || Pages.All(p => p.Id != pageUrl.Groups[1].Value))
            {
                Reply(response, 404, Error("20102", "The requested resource does not exist."));
            }
            else
            {
                Page page = Pages.First(p => p.Id == pageUrl.Groups[1].Value);
                // Only PATCH is honoured; any other method, DELETE included, just gets the page or
                // its content, where Graph would delete the page.
                if (request.HttpMethod == "PATCH" && pageUrl.Groups[2].Success)
                {
                    Patch(page, request.ContentType ?? "", raw.ToArray());
                    Console.WriteLine("page \"" + page.Title + "\" in section \"" + page.Section + "\" now: " + page.Body);
                    Reply(response, 204, null);
                }
                else if (pageUrl.Groups[2].Success)
                    Reply(response, 200, page.Html, "text/html");
                else
                    Reply(response, 200, Describe(page, root));
            }
        }

        /// <summary>Applies the "Commands" part of a multipart PATCH (append to the body); other parts are images the commands name.</summary>
        private static void Patch(Page page, string contentType, byte[] body)
        {
            string boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            Encoding bytes = Encoding.GetEncoding("ISO-8859-1");  // one char a byte: images stay whole
            string text = bytes.GetString(body);
            JArray commands = null;
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                Match head = Regex.Match(part, "^\\s*(.*?)\\r?\\n\\r?\\n", RegexOptions.Singleline);
                if (!head.Success)
                    continue;
                string name = Regex.Match(head.Groups[1].Value, "name\\s*=\\s*\"([^\"]*)\"").Groups[1].Value;
                string content = part.Substring(head.Length);
                content = content.EndsWith("\r\n\r\n") ? content.Substring(0, content.Length - 4) : content.TrimEnd('\r', '\n');
                if (name == "Commands")
                    commands = JArray.Parse(Encoding.UTF8.GetString(bytes.GetBytes(content)));
                else if (name != "")
                    page.Images[name] = bytes.GetBytes(content);
            }
            if (commands == null)
                throw new InvalidDataException("no Commands part");
            foreach (JToken command in commands)
            {
                // Only append to body is accepted; Graph's other actions and targets throw here
                // and are answered with 500.
                if ((string)command["action"] != "append" || (string)command["target"] != "body")
                    throw new InvalidDataException("unsupported command " + command);
                page.Body += (string)command["content"];
            }
        }

        private static JObject Describe(Page page, string root)
        {
            return new JObject
            {
                ["id"] = page.Id, ["title"] = page.Title, ["createdDateTime"] = page.Created.ToString("o"),
                ["contentUrl"] = root + "/pages/" + page.Id + "/content", ["self"] = root + "/pages/" + page.Id,
                ["parentSection"] = new JObject { ["displayName"] = page.Section }
            };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static void Reply(HttpListenerResponse response, int status, object body, string type = "application/json")
        {
            response.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                response.ContentType = type;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
