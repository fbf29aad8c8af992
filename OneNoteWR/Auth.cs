/*
 * Gets a OneNote access token and writes notebook notes as new pages. SignIn picks its path from
 * the SignInAuthority setting: an https authority goes through MSAL, silently with the first
 * cached account or interactively when MSAL asks for a user, while an http one runs the
 * authorization-code exchange by hand and builds the AuthenticationResult itself. WritePage reads
 * the shared static Auth.AuthResult, so SignIn must have finished first; SignOut clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BasicTool;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;

namespace OneNoteWR
{
    public delegate void ShowMsgHandle(object msg);

    public enum ActiveState
    {
        Active,
        Inactive,
        NetworkError
    }

    /// <summary>The Graph OneNote root that pages are written under (setting OneNoteRootUrl), and the retry policy.</summary>
    public static class WebOneNote
    {
        /// <summary>
        /// Read from the settings on every access, so a changed setting counts from the next
        /// request on.
        /// </summary>
        public static string rootUrl
        {
            get { return Setting("OneNoteRootUrl", "https://graph.microsoft.com/v1.0/me/onenote"); }
        }
        public static int TryNumber = 3;
        /// <summary>ms between tries.</summary>
        public static int TryCoolingTime = 1000;

        internal static string Setting(string key, string fallback)
        {
            string value = ConfigInfo.GetConfigValue(key);
            // Only an empty string counts as unset and gets the built-in fallback.
            return value == "" ? fallback : value;
        }

        /// <summary>Writes a note of the notebook (ToNoteBook: notesection, notetitle, note, notetable, noteimage) as a new page of its section.</summary>
        public static async Task WritePage(JObject note, ShowMsgHandle showMsg)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The section name is escaped as a query value, so spaces or "&" in it stay
                    // part of the name.
                    var request = new HttpRequestMessage(HttpMethod.Post, rootUrl + "/pages?sectionName=" + Uri.EscapeDataString((string)note["notesection"]));
                    // With AuthResult still null this throws; the catch below turns that into a
                    // message like any other failure.
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Auth.AuthResult.AccessToken);
                    // The page is created with its title only; table, text and image are added to
                    // the returned page and sent by Update.
                    request.Content = new StringContent("<!DOCTYPE html><html><head><title>" + System.Net.WebUtility.HtmlEncode((string)note["notetitle"]) +
                        "</title></head><body></body></html>", Encoding.UTF8, "application/xhtml+xml");
                    HttpResponseMessage response = await client.SendAsync(request);
                    string answer = await response.Content.ReadAsStringAsync();
                    // A failed status becomes an exception carrying the code and the body, so the
                    // message shows why the server refused.
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException((int)response.StatusCode + " " + answer);
                    var page = new WebOneNotePage(JObject.Parse(answer));
                    page.ShowMsg += showMsg;
                    page.AddTable((string)note["notetable"]);
                    page.AddText((string)note["note"]);
                    page.AddImage((string)note["noteimage"]);
                    await page.Update();
                }
            }
            catch (Exception e)
            {
                // Errors are reported, not rethrown: the caller's task always completes normally.
                showMsg?.Invoke("OneNote WritePage(): " + e.Message);
            }
        }
    }

    /// <summary>Microsoft account sign-in (MSAL) for the web notebook; the sign-in host is the setting SignInAuthority.
    /// MSAL takes https authorities only: an http one (the local stand-in) is asked plainly for what MSAL would ask,
    /// an authorization code (its user signs in at once) and the token for it.</summary>
    public static class Auth
    {
        private static readonly string[] Scopes = { "Notes.ReadWrite" };
        private static IPublicClientApplication app;
        public static AuthenticationResult AuthResult;

        private static string Authority
        {
            get { return WebOneNote.Setting("SignInAuthority", "https://login.microsoftonline.com/common"); }
        }

        private static IPublicClientApplication App
        {
            get
            {
                // Built once on first use; later changes to SignInClientId or SignInAuthority do
                // not reach the cached app.
                return app ?? (app = PublicClientApplicationBuilder
                    .Create(WebOneNote.Setting("SignInClientId", "00000000-0000-0000-0000-000000000000"))
                    .WithAuthority(Authority, false)
                    .WithRedirectUri("http://localhost")
                    .Build());
            }
        }

        /// <summary>Signs in with the cached account, or asks the user in the browser.</summary>
        public static async Task SignIn()
        {
            // An http authority skips MSAL entirely.
            if (Authority.StartsWith("http://"))
            {
                AuthResult = await LocalSignIn();
                return;
            }
            // With no cached account this is null, the silent call throws MsalUiRequiredException
            // and the browser sign-in follows.
            IAccount account = (await App.GetAccountsAsync()).FirstOrDefault();
            try
            {
                AuthResult = await App.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                AuthResult = await App.AcquireTokenInteractive(Scopes).ExecuteAsync();
            }
        }

        public static async Task SignOut()
        {
            // Only MSAL keeps an account cache; the http path has nothing to remove, so it just
            // drops the token.
            if (!Authority.StartsWith("http://"))
                foreach (IAccount account in await App.GetAccountsAsync())
                    await App.RemoveAsync(account);
            AuthResult = null;
        }

        private static async Task<AuthenticationResult> LocalSignIn()
        {
            string clientId = WebOneNote.Setting("SignInClientId", "00000000-0000-0000-0000-000000000000");
            string redirect = "http://localhost", scope = string.Join(" ", Scopes);
            // Redirects are not followed, so the Location header that carries the code can be read
            // instead of being sent on to localhost.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                HttpResponseMessage authorize = await client.GetAsync(Authority + "/oauth2/v2.0/authorize?response_type=code&client_id=" + clientId +
                    "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&scope=" + Uri.EscapeDataString(scope) + "&state=" + Guid.NewGuid().ToString("N"));
                // A response without Location gives an empty string, which fails the match and
                // raises the error below.
                Match code = Regex.Match(authorize.Headers.Location?.Query ?? "", "[?&]code=([^&]+)");
                if (!code.Success)
                    throw new MsalServiceException("authorization_failed", "sign-in gave no code: " + (int)authorize.StatusCode);
                HttpResponseMessage response = await client.PostAsync(Authority + "/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["code"] = Uri.UnescapeDataString(code.Groups[1].Value),
                    ["client_id"] = clientId, ["redirect_uri"] = redirect, ["scope"] = scope
                }));
                JObject token = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                    throw new MsalServiceException((string)token["error"], (string)token["error_description"]);
                // The id_token payload is base64url; swapping "-" and "_" turns it into the
                // standard alphabet Convert expects.
                string claims = ((string)token["id_token"]).Split('.')[1].Replace('-', '+').Replace('_', '/');
                // Padding rounds the length up to a multiple of four: 10 characters get 2 "=", 12
                // get none since (4 - 0) % 4 is 0.
                JObject id = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(claims.PadRight(claims.Length + (4 - claims.Length % 4) % 4, '='))));
                // The account is built from the id_token claims, with home id "oid.tid" as MSAL
                // forms it.
                var account = new LocalAccount
                {
                    Username = (string)id["preferred_username"],
                    Environment = new Uri(Authority).Authority,
                    HomeAccountId = new AccountId((string)id["oid"] + "." + (string)id["tid"], (string)id["oid"], (string)id["tid"])
                };
                // Expiry is now plus expires_in seconds and is used for both the expiry and the
                // extended expiry.
                DateTimeOffset expires = DateTimeOffset.UtcNow.AddSeconds((int)token["expires_in"]);
                // When the response names no scope, the requested one is reported; a fresh Guid
                // serves as the correlation id.
                return new AuthenticationResult((string)token["access_token"], false, (string)id["oid"], expires, expires, (string)id["tid"], account,
                    (string)token["id_token"], ((string)token["scope"] ?? scope).Split(' '), Guid.NewGuid());
            }
        }

        /// <summary>
        /// A plain IAccount so the hand-built AuthenticationResult can carry an account.
        /// </summary>
        private class LocalAccount : IAccount
        {
            public string Username { get; set; }
            public string Environment { get; set; }
            public AccountId HomeAccountId { get; set; }
        }
    }
}
