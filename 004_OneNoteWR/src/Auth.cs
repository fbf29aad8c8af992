using System.Linq;
using System.Threading.Tasks;
using BasicTool;
using Microsoft.Identity.Client;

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
        public static string rootUrl = Setting("OneNoteRootUrl", "https://graph.microsoft.com/v1.0/me/onenote");
        public static int TryNumber = 3;
        /// <summary>ms between tries.</summary>
        public static int TryCoolingTime = 1000;

        internal static string Setting(string key, string fallback)
        {
            string value = ConfigInfo.GetConfigValue(key);
            return value == "" ? fallback : value;
        }
    }

    /// <summary>Microsoft account sign-in (MSAL) for the web notebook; the sign-in host is the setting SignInAuthority.</summary>
    public static class Auth
    {
        private static readonly string[] Scopes = { "Notes.ReadWrite" };
        private static IPublicClientApplication app;
        public static AuthenticationResult AuthResult;

        private static IPublicClientApplication App
        {
            get
            {
                return app ?? (app = PublicClientApplicationBuilder
                    .Create(WebOneNote.Setting("SignInClientId", "00000000-0000-0000-0000-000000000000"))
                    .WithAuthority(WebOneNote.Setting("SignInAuthority", "https://login.microsoftonline.com/common"), false)
                    .WithRedirectUri("http://localhost")
                    .Build());
            }
        }

        /// <summary>Signs in with the cached account, or asks the user in the browser.</summary>
        public static async Task SignIn()
        {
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
            foreach (IAccount account in await App.GetAccountsAsync())
                await App.RemoveAsync(account);
            AuthResult = null;
        }
    }
}
