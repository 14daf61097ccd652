using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorveNix.Helpers;
using Xunit;

namespace NorveNix.Tests
{
    public class ApiClientTests
    {
        [Fact]
        public async Task RegisterAfterVerifyingTheEmailThenLogIn()
        {
            string email = $"new{Guid.NewGuid():N}@example.com";
            var early = await ApiClient.RegisterAsync("Nima", "Rahimi", email, "09120000000", "longpassword", 1);
            Assert.False(early.success);
            Assert.Equal("The email has not been verified.", early.message);

            Assert.True((await ApiClient.SendEmailCodeAsync(email)).success);
            Assert.False((await ApiClient.VerifyEmailCodeAsync(email, "wrong")).success);
            Assert.True((await ApiClient.VerifyEmailCodeAsync(email, Ui.LastCode(email))).success);
            var registered = await ApiClient.RegisterAsync("Nima", "Rahimi", email, "09120000000", "longpassword", 1);
            Assert.True(registered.success, registered.message);

            var login = await ApiClient.LoginAsync(email, "longpassword");
            Assert.True(login.Success);
            Assert.Equal(email, UserSession.CurrentUser.Email);
            Assert.Equal(login.Token, ApiClient.Token);
        }

        [Fact]
        public async Task AWrongPasswordIsRefusedWithTheServersMessage()
        {
            var login = await ApiClient.LoginAsync("sara@example.com", "not-the-password");
            Assert.False(login.Success);
            Assert.Equal("These credentials do not match our records.", login.Message);
        }

        [Fact]
        public async Task PlansServersAndOneServersDetails()
        {
            Assert.Equal(new[] { "Monthly", "Quarterly", "Yearly" }, (await ApiClient.GetPlansAsync()).Select(p => p.Name));
            var servers = await ApiClient.GetServersAsync();
            Assert.Equal(new[] { "de-fra", "fr-par", "fr-mrs", "nl-ams", "tr-ist" }, servers.Select(s => s.code));

            var paris = await ApiClient.GetServerDetailsAsync("fr-par");
            Assert.True(paris.Success);
            Assert.Equal(("France", "Paris"), (paris.Data.country, paris.Data.city));
            var unknown = await ApiClient.GetServerDetailsAsync("xx-nowhere");
            Assert.False(unknown.Success);
            Assert.Equal("Error (404): Server not found.", unknown.Message);
        }

        [Fact]
        public async Task TheUserWithSubscriptionsNeedsAToken()
        {
            await Ui.LogInAsync("sara@example.com");
            var user = await ApiClient.GetUserWithSubscriptionsAsync();
            Assert.Equal("Sara", user.FirstName);
            Assert.Equal("active", user.Subscriptions.Single().Status);

            ApiClient.SetAuthToken(null);
            var error = await Assert.ThrowsAsync<Exception>(() => ApiClient.GetUserWithSubscriptionsAsync());
            Assert.StartsWith("Failed to retrieve user data after multiple retries", error.Message);
        }

        [Fact]
        public async Task WireGuardConfigMapsTheProtocolAndRefusesAnotherUsersSubscription()
        {
            await Ui.LogInAsync("sara@example.com");
            var direct = await ApiClient.GenerateWireguardConfigAsync(101, "fr-par", "Direct", null);
            Assert.True(direct.Success, direct.Message);
            Assert.Contains("MTU = 1280", direct.WgConfig);
            Assert.Contains("Endpoint = fr-par.vpn.example:51820", direct.WgConfig);

            var singBox = await ApiClient.GenerateWireguardConfigAsync(101, "de-fra", "Sing-box (MTU Auto)", "Reality");
            Assert.DoesNotContain("MTU", singBox.WgConfig);
            Assert.Contains("config?server=de-fra&protocol=singbox&mode=reality", File.ReadAllText(SharedPaths.LogFilePath));

            var refused = await ApiClient.GenerateWireguardConfigAsync(102, "fr-par", "Direct", null);
            Assert.False(refused.Success);
            Assert.Equal("This subscription does not belong to you.", refused.Message);
        }

        [Fact]
        public async Task Usage()
        {
            await Ui.LogInAsync("sara@example.com");
            var usage = await ApiClient.GetUsageAsync();
            Assert.Equal((5368709120L, 53687091200L), (usage.UsedBytes, usage.TotalBytes));
        }

        [Fact]
        public void LogToFileAppendsAnEntry()
        {
            string marker = Guid.NewGuid().ToString();
            ApiClient.LogToFile("TEST ENTRY", marker);
            Assert.Contains($"] TEST ENTRY\n{marker}\n", File.ReadAllText(SharedPaths.LogFilePath));
        }
    }
}
