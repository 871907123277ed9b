using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Zero.Windows.Core
{
    public sealed class SupabaseAuthClient
    {
        /// <summary>
        /// Reads the zerocast: sign-in link that App hands the window: its fragment (or query)
        /// carries the session as access_token, a JWT whose payload's email claim is the user's.
        /// No link, or none with a readable token, gives null.
        /// </summary>
        public static AuthUser UserFromLink(string link)
        {
            try
            {
                var token = (link ?? string.Empty).Split('#', '?').Skip(1)
                    .SelectMany(part => part.Split('&'))
                    .Select(pair => pair.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2 && pair[0] == "access_token")
                    .Select(pair => Uri.UnescapeDataString(pair[1]))
                    .FirstOrDefault();
                if (string.IsNullOrWhiteSpace(token)) return null;
                // The payload is the JWT's second part, in base64url without padding.
                var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var claims = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                var email = claims != null && claims.TryGetValue("email", out var value) ? Convert.ToString(value) : null;
                return string.IsNullOrWhiteSpace(email) ? null : new AuthUser { Email = email };
            }
            catch
            {
                return null;
            }
        }

        public sealed class AuthUser
        {
            public string Email { get; set; }
        }
    }
}
