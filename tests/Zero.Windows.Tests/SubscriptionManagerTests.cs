/*
 * Checks SubscriptionManager against the stub's zero_user_subscriptions table, whose rows are
 * keyed by the SHA-256 hex of an email rather than the email itself. Each plan is compared as
 * Name/Status/Premium through Plan. The tests expect no account or a blank email to read as signed
 * out, and a signed-in account without a row to read as free. They also expect the last fetched
 * plan to be seen by new instances.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Zero.Windows.Core;

namespace Zero.Windows.Tests
{
    public class SubscriptionManagerTests
    {
        private static readonly SupabaseAuthClient.AuthUser Ana = new SupabaseAuthClient.AuthUser { Email = " Ana@Example.com " };
        private static readonly SupabaseAuthClient.AuthUser Bob = new SupabaseAuthClient.AuthUser { Email = "bob@example.com" };

        private static string Plan(SubscriptionPlan plan) { return plan.Name + "/" + plan.Status + "/" + plan.Premium; }

        private static void Subscribe(StubServer server, string email, string plan, double daysLeft)
        {
            using (var sha = SHA256.Create())
            {
                server.Insert("zero_user_subscriptions", new
                {
                    email_hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(email)).Select(b => b.ToString("x2"))),
                    plan,
                    status = "active",
                    current_period_end = DateTimeOffset.UtcNow.AddDays(daysLeft).ToString("o")
                });
            }
        }

        [Fact]
        public void ThePlanFollowsTheAccountsRowAndIsCached()
        {
            using (var server = new StubServer())
            {
                var plans = new SubscriptionManager();
                Assert.Equal("Free/signed_out/False", Plan(plans.Refresh(null)));
                Assert.Equal("Free/signed_out/False", Plan(plans.Refresh(new SupabaseAuthClient.AuthUser { Email = " " })));
                Assert.Equal("Free/free/False", Plan(plans.Refresh(Ana)));

                Subscribe(server, "ana@example.com", "premium", 30);
                Subscribe(server, "bob@example.com", "monthly", -1);
                Assert.Equal("Premium/active/True", Plan(plans.Refresh(Ana)));
                Assert.Equal("Premium/active/True", Plan(new SubscriptionManager().CurrentPlan()));
                Assert.True(new SubscriptionManager().IsPremium());
                Assert.Equal("Free/expired/False", Plan(plans.Refresh(Bob)));
                Assert.False(new SubscriptionManager().IsPremium());
            }
        }

        [Fact]
        public void WithTheServerGoneRefreshAnswersFromTheCacheOfTheSameAccountOnly()
        {
            using (var server = new StubServer())
            {
                Subscribe(server, "ana@example.com", "yearly", 30);
                var plans = new SubscriptionManager();
                plans.Refresh(Ana);
                server.Stub.Dispose();
                // With the server stopped, Bob gets account_changed instead of Ana's cached plan,
                // while Ana herself still gets Premium.
                Assert.Equal("Free/account_changed/False", Plan(plans.Refresh(Bob)));
                Assert.Equal("Premium/active/True", Plan(plans.Refresh(Ana)));
            }
        }
    }
}
