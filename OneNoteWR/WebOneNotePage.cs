/*
 * Queues append commands for one OneNote page and sends them to the page's content endpoint over
 * HTTP. AddText, AddTable and AddImage each put a JSON command that appends HTML to the page body
 * into Buffer, and AddImage also keeps the decoded bytes of one image. Update wraps Buffer and
 * those bytes in a multipart PATCH and clears both only when the reply is empty. IsActive instead
 * polls the page content with GET and sorts the result into an ActiveState.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
namespace OneNoteWR
{
    public class WebOneNotePage
    {
        public event ShowMsgHandle ShowMsg;
        private XmlDocument Content = new XmlDocument();
        private JObject Page;
        private JArray Buffer = new JArray();
        private string contentUrl;
        private string id;
        private string pageurl;
        private byte[] imageData;
        /// <summary>
        /// The page object must carry "id" and "contentUrl"; if either is missing the indexer
        /// yields null and ToString throws here. pageurl is the base that Update and IsActive add
        /// "/content" to.
        /// </summary>
        public WebOneNotePage(JObject page)
        {
            Page = page;
            id = Page["id"].ToString();
            pageurl = WebOneNote.rootUrl + @"/pages/" + id;
            contentUrl = Page["contentUrl"].ToString();
        }
        /// <summary>
        /// The first line sets the column count: later rows with fewer cells are padded, and extra
        /// cells are dropped. A cell that is empty or only spaces becomes "_". For "a\tb\nc" that
        /// gives 2 columns, with rows a|b and c|_. A trailing '\n' adds a last row made of "_"
        /// cells.
        /// </summary>
        public void AddTable(string text)
        {
            string[] lines = text.Split('\n');
            int column_number = lines[0].Split('\t').Length;
            int row_num = lines.Length;
            string html = @"<table border=""1"">";
            for (int i = 0; i < row_num; i++)
            {
                string[] cells = lines[i].Split('\t');
                html += @"<tr>";
                for (int j = 0; j < column_number; j++)
                {
                    string cell = j < cells.Length ? cells[j] : "";
                    if (cell.Trim(' ') == "")
                    {
                        cell = "_";
                    }
                    html += @"<td><p>" + HtmlText(cell) + @"</p></td>";
                }
                html += @"</tr>";
            }
            html += @"</table>";
            JObject json = new JObject
            {
                ["target"] = "body",
                ["action"] = "append",
                ["content"] = html
            };
            Buffer.Add(json);
        }
        /// <summary>Text as HTML text: &amp;, &lt; and &gt; escaped, the rest as it is (sent as UTF-8).</summary>
        private static string HtmlText(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        public void AddText(string text)
        {
            try
            {
                JObject json = new JObject
                {
                    ["target"] = "body",
                    ["action"] = "append",
                    ["content"] = "<p>" + HtmlText(text) + "</p>"
                };
                Buffer.Add(json);
            }
            catch (Exception e)
            {
                ShowMsg?.Invoke("OneNote AddText(): " + e.Message);
            }
        }
        /// <summary>
        /// The command is queued before the string is decoded, so an invalid base64 string leaves
        /// the command in Buffer and keeps the earlier imageData. Only one image is held: every
        /// queued img command names the part "noteimage", and each call replaces the bytes.
        /// </summary>
        public void AddImage(string base64String)
        {
            try
            {
                string json = @" 
  {
    'target':'body',
    'action':'append',
    'content':'<img src=""name:noteimage"" alt=""Data Figure"" data-src-type=""image/png"" />'
  }";
                Buffer.Add(JsonConvert.DeserializeObject<JObject>(json));
                imageData = Convert.FromBase64String(base64String);

            }
            catch (Exception e)
            {
                ShowMsg?.Invoke("OneNote AddImage(): " + e.Message);
            }
        }
        /// <summary>
        /// Buffer.ToString() writes the command array as indented JSON into the "Commands" part.
        /// The "noteimage" part header is always written, and PatchHttpContentWithToken adds the
        /// image bytes after it when there are any. Errors come back as non-empty strings instead
        /// of exceptions, so any non-empty reply counts as a failure.
        /// </summary>
        public async Task Update()
        {
            try
            {
                string multipart = @"
--PartBoundary123
Content-Disposition: form-data; name =""Commands""
Content-Type: application/json

";
                multipart += Buffer.ToString() + "\r\n\r\n";
                multipart += @"--PartBoundary123
Content-Disposition: form-data; name=""noteimage""
Content-Type: image/png

";
                string answer = await PatchHttpContentWithToken(pageurl + @"/content", Auth.AuthResult.AccessToken, multipart, imageData);
                // A failed write keeps what it was to write, for the next Update.
                if (answer != "")
                    ShowMsg?.Invoke("OneNote Update(): " + answer);
                else
                {
                    imageData = null;
                    Buffer.Clear();
                }
            }
            catch (Exception e)
            {
                ShowMsg?.Invoke("OneNote Update(): " + e.Message);
            }
        }
        /// <summary>
        /// Makes up to WebOneNote.TryNumber GET attempts, with a blocking Thread.Sleep between
        /// them. The page counts as Active as soon as a reply holds "&lt;/html&gt;". After the last
        /// attempt, a reply holding "\"error\"" means Inactive. Anything else, including zero
        /// attempts with answer still "", means NetworkError.
        /// </summary>
        public async Task<ActiveState> IsActive()
        {
            string answer = "";
            int i = 0;
            while (i < WebOneNote.TryNumber)
            {
                try
                {
                    // The helper catches its own failures and returns them as text, so the catch
                    // below mostly gets exceptions raised while reading the access token.
                    answer = await GetHttpContentWithToken(pageurl + @"/content", Auth.AuthResult.AccessToken);
                }
                catch
                {
                    return ActiveState.NetworkError;
                }
                if (answer.IndexOf("</html>") >= 0)
                {
                    return ActiveState.Active;
                }
                System.Threading.Thread.Sleep(WebOneNote.TryCoolingTime);
                i++;
            }
            if (answer.IndexOf("\"error\"") >= 0)
            {
                return ActiveState.Inactive;
            }
            return ActiveState.NetworkError;
        }
        /// <summary>
        /// Returns the response body whatever the status code, so callers must read the text itself
        /// to tell success from failure. An exception becomes a message with a fixed prefix.
        /// </summary>
        private async Task<string> GetHttpContentWithToken(string url, string token)
        {
            using var httpClient = new HttpClient();
            HttpResponseMessage response;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                response = await httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                response.Dispose();
                request.Dispose();
                return content;
            }
            catch (Exception e)
            {
                return "WebOneNotePage_GetHttpContentWithToken: " + e.Message;
            }
        }
        /// <summary>
        /// Sends the string as the request body with content type application/xhtml+xml and returns
        /// the reply text. Like the GET helper, it reports failures as prefixed text.
        /// </summary>
        private async Task<string> PostHttpContentWithToken(string url, string token, string json)
        {
            using var httpClient = new HttpClient();
            HttpResponseMessage response;
            try
            {

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                HttpContent content = new StringContent(json);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/xhtml+xml");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = content;
                response = await httpClient.SendAsync(request);
                var answer = await response.Content.ReadAsStringAsync();
                response.Dispose();
                request.Dispose();
                return answer;
            }
            catch (Exception e)
            {
                return "WebOneNotePage_PostHttpContentWithToken: " + e.Message;
            }
        }
        /// <summary>
        /// The body is the UTF-8 multipart text, then the raw image bytes, then the 23-byte closing
        /// boundary. For example, a 200-byte head and a 1000-byte image give a 1223-byte body, with
        /// the image at offset 200 and the boundary at offset 1200. The boundary string must match
        /// the one in the ContentType header and in the part markers Update writes.
        /// </summary>
        private async Task<string> PatchHttpContentWithToken(string url, string token, string multipart, byte[] data)
        {
            try
            {
                Encoding encoding = Encoding.UTF8; // the commands are JSON, sent as UTF-8
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "PATCH";
                request.ContentType = "multipart/form-data; boundary=PartBoundary123";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + token);
                byte[] body;
                if (data != null)
                {

                    byte[] head = encoding.GetBytes(multipart);
                    byte[] tail = encoding.GetBytes("\r\n\r\n--PartBoundary123--");
                    body = new byte[head.Length + data.Length + tail.Length];
                    head.CopyTo(body, 0);
                    data.CopyTo(body, head.Length);
                    tail.CopyTo(body, head.Length + data.Length);
                }
                else
                {
                    body = encoding.GetBytes(multipart + "\r\n\r\n--PartBoundary123--");
                }
                Stream writer = await request.GetRequestStreamAsync();
                writer.Write(body, 0, body.Length);
                writer.Close();
                // HttpWebRequest.GetResponse throws a WebException for error status codes. The
                // catch below turns that into a prefixed message, which Update then treats as a
                // failure.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string answer = "";
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    answer = reader.ReadToEnd();
                    reader.Close();
                }
                response.Close();

                response.Dispose();
                request.Abort();
                return answer;
            }
            catch (Exception e)
            {
                return "WebOneNotePage_PatchHttpContentWithToken: " + e.Message;
            }
        }
    }
}
