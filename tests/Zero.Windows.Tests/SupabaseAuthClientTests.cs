/*
 * Checks that a user is read from the payload of an access_token found in a sign-in callback link,
 * whether the token sits in the fragment or the query. Links with an error, a malformed token or
 * no link at all yield null.
 */
using System;
using System.Text;
using Xunit;
using Zero.Windows.Core;

namespace Zero.Windows.Tests
{
    public class SupabaseAuthClientTests
    {
        /// <summary>
        /// Builds one base64url token segment: '=' padding is trimmed and '+' and '/' become '-'
        /// and '_'.
        /// </summary>
        private static string Part(string json) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Fact]
        public void TheSignInLinksTokenNamesTheUserAndALinkWithoutOneNamesNobody()
        {
            // The third segment is arbitrary; the test expects the user to come from the payload
            // segment alone.
            var token = Part("{\"alg\":\"HS256\"}") + "." + Part("{\"sub\":\"u-1\",\"email\":\"ana+zero@example.com\",\"name\":\"Ana?\"}") + ".c2ln";
            Assert.Equal("ana+zero@example.com", SupabaseAuthClient.UserFromLink("zerocast://auth-callback#access_token=" + token + "&token_type=bearer").Email);
            Assert.Equal("ana+zero@example.com", SupabaseAuthClient.UserFromLink("zerocast://auth-callback?type=magiclink&access_token=" + Uri.EscapeDataString(token)).Email);
            Assert.Null(SupabaseAuthClient.UserFromLink("zerocast://auth-callback#error=access_denied"));
            // A value with no dot-separated payload gives null rather than an exception.
            Assert.Null(SupabaseAuthClient.UserFromLink("zerocast://auth-callback#access_token=not-a-jwt"));
            Assert.Null(SupabaseAuthClient.UserFromLink(null));
        }
    }
}
