using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;

namespace NorveNix
{
    public static class ApiClient
    {
        private static readonly HttpClient client;
        private static readonly string baseUrl = Environment.GetEnvironmentVariable("VPN_API_URL") ?? "https://vpn-service.example/api";
        private static string token = null;

        public static string Token => token;

        static ApiClient()
        {
            var handler = new HttpClientHandler();

            client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(20)
            };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public static void SetAuthToken(string authToken)
        {
            token = authToken;
            client.DefaultRequestHeaders.Authorization = !string.IsNullOrEmpty(token)
                ? new AuthenticationHeaderValue("Bearer", token)
                : null;
        }

        public static void LogToFile(string title, string data)
        {
            try
            {
                string logPath = NorveNix.Helpers.SharedPaths.LogFilePath;
                File.AppendAllText(logPath, $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}\n{data}\n---------------------\n");
            }
            catch (Exception) { /* Ignore logging errors */ }
        }

        public static async Task<LoginResult> LoginAsync(string email, string password)
        {
            var data = new { email, password };
            string json = JsonSerializer.Serialize(data);
            LogToFile("LOGIN REQUEST", $"email: {email}");

            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync($"{baseUrl}/auth/login", content);
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile($"LOGIN RESPONSE (Attempt {attempt})", $"Status: {(int)response.StatusCode}");

                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    LoginResult? result = JsonSerializer.Deserialize<LoginResult>(body, options);

                    if (result?.Success == true && !string.IsNullOrEmpty(result.Token))
                    {
                        SetAuthToken(result.Token);
                        UserSession.StartSession(result.Data); // Pass user data to session manager
                    }

                    return result ?? new LoginResult { Success = false, Message = "Invalid response from server." };
                }
                catch (Exception ex)
                {
                    LogToFile($"LOGIN ERROR (Attempt {attempt})", ex.Message);
                    if (attempt == maxRetries)
                    {
                        var errorMessage = ex is TaskCanceledException || (ex.InnerException is TaskCanceledException)
                            ? "Connection timed out. Please check your connection and try again."
                            : "An unexpected error occurred. Please try again later.";
                        return new LoginResult { Success = false, Message = errorMessage };
                    }
                    await Task.Delay(1000 * attempt); // Wait before retrying
                }
            }

            // This part should not be reached, but as a fallback:
            return new LoginResult { Success = false, Message = "An unknown error occurred during login." };
        }

        public static async Task<(bool success, string message)> RegisterAsync(string firstName, string lastName, string email, string phoneNumber, string password, int planId)
        {
            var data = new { firstName, lastName, email, phoneNumber, password, planId };
            return await PostRequestAsync($"{baseUrl}/auth/register", data);
        }

        public static async Task<(bool success, string message)> SendEmailCodeAsync(string email)
        {
            var payload = new { email };
            return await PostRequestAsync($"{baseUrl}/email/send-code", payload);
        }

        public static async Task<(bool success, string message)> VerifyEmailCodeAsync(string email, string code)
        {
            var payload = new { email, code };
            return await PostRequestAsync($"{baseUrl}/email/verify-code", payload);
        }

        // --- Password Reset Methods ---
        public static async Task<(bool success, string message)> SendPasswordResetCodeAsync(string email)
        {
            var payload = new { email };
            return await PostRequestAsync($"{baseUrl}/auth/password/send-code", payload);
        }

        public static async Task<(bool success, string message)> VerifyPasswordResetCodeAsync(string email, string code)
        {
            var payload = new { email, code };
            return await PostRequestAsync($"{baseUrl}/auth/password/verify-code", payload);
        }

        public static async Task<(bool success, string message)> ResetPasswordAsync(string email, string code, string password, string passwordConfirmation)
        {
            var payload = new { email, code, password, password_confirmation = passwordConfirmation };
            return await PostRequestAsync($"{baseUrl}/auth/password/reset", payload);
        }

        public static async Task<List<Plan>> GetPlansAsync()
        {
            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    LogToFile("GET PLANS REQUEST", $"(Attempt {attempt})");
                    HttpResponseMessage response = await client.GetAsync($"{baseUrl}/plans");
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile("GET PLANS RESPONSE", body);

                    if (response.IsSuccessStatusCode)
                    {
                        var plansResponse = JsonSerializer.Deserialize<PlansApiResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        return plansResponse?.Data ?? new List<Plan>();
                    }
                    
                    // If we flowed here without success, we might want to retry or fail
                    if (attempt == maxRetries) return new List<Plan>();
                }
                catch (Exception ex)
                {
                    LogToFile($"GET PLANS ERROR (Attempt {attempt})", ex.Message);
                    if (attempt == maxRetries) return new List<Plan>();
                }
                
                await Task.Delay(1000 * attempt);
            }
            return new List<Plan>();
        }

        public static async Task<List<NorveNix.Models.Server>> GetServersAsync()
        {
            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    LogToFile("GET SERVERS REQUEST", $"(Attempt {attempt})");
                    HttpResponseMessage response = await client.GetAsync($"{baseUrl}/servers");
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile("GET SERVERS RESPONSE", body);

                    response.EnsureSuccessStatusCode();

                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // The API now returns the data in a data property
                    var serverResponse = JsonSerializer.Deserialize<ServersApiResponse>(body, options);
                    return serverResponse?.Data ?? new List<NorveNix.Models.Server>();
                }
                catch (Exception ex)
                {
                    LogToFile($"GET SERVERS ERROR (Attempt {attempt})", ex.Message);
                    if (attempt == maxRetries) return new List<NorveNix.Models.Server>();
                    await Task.Delay(1000 * attempt);
                }
            }
             return new List<NorveNix.Models.Server>();
        }

        public static async Task<ServerDetailsResponse> GetServerDetailsAsync(string serverCode)
        {
            string url = $"{baseUrl}/servers/{serverCode}";
            int maxRetries = 3;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                LogToFile($"GET SERVER DETAILS REQUEST", $"URL: {url} (Attempt {attempt})");
                try
                {
                    HttpResponseMessage response = await client.GetAsync(url);
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile("GET SERVER DETAILS RESPONSE", body);

                    if (!response.IsSuccessStatusCode)
                    {
                        // For server details, if it's not 200 OK, show the readable build error
                        return new ServerDetailsResponse { Success = false, Message = BuildReadableError(response.StatusCode, body) };
                    }

                    return JsonSerializer.Deserialize<ServerDetailsResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (Exception ex)
                {
                    LogToFile($"GET SERVER DETAILS ERROR (Attempt {attempt})", ex.Message);
                    if (attempt == maxRetries)
                    {
                        var errorMessage = ex is TaskCanceledException || (ex.InnerException is TaskCanceledException)
                        ? "Connection timed out. Please check your connection and try again."
                        : "An unexpected error occurred: " + ex.Message;
                        return new ServerDetailsResponse { Success = false, Message = errorMessage };
                    }
                    await Task.Delay(1000 * attempt);
                }
            }
            
             return new ServerDetailsResponse { Success = false, Message = "An unknown error occurred." };
        }

        public static async Task<NorveNix.Models.UserData> GetUserWithSubscriptionsAsync()
        {
            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    LogToFile("GET USER REQUEST", $"(Attempt {attempt})");
                    HttpResponseMessage response = await client.GetAsync($"{baseUrl}/user");
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile("GET USER RESPONSE", body);

                    response.EnsureSuccessStatusCode();

                    // The API returns the user data directly
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    return JsonSerializer.Deserialize<NorveNix.Models.UserData>(body, options);
                }
                catch (Exception ex)
                {
                    LogToFile($"GET USER ERROR (Attempt {attempt})", ex.Message);
                    if (attempt == maxRetries)
                    {
                        // On the final attempt, re-throw to be caught by the caller
                        throw new Exception("Failed to retrieve user data after multiple retries: " + ex.Message);
                    }
                    await Task.Delay(1000 * attempt); // Wait before retrying
                }
            }
            // This line is now effectively unreachable because of the 'throw' in the catch block on the last attempt
            throw new Exception("Failed to retrieve user data due to an unknown error.");
        }

        public static async Task<GenerateConfigResponse> GenerateWireguardConfigAsync(int subscriptionId, string serverCode, string? protocol, string? mode)
        {
            var urlBuilder = new StringBuilder($"{baseUrl}/subscriptions/{subscriptionId}/wireguard/config?server={serverCode}");

            if (!string.IsNullOrEmpty(protocol))
            {
                string apiProtocol = "";
                if (protocol.Contains("Sing-box")) // "Sing-box (MTU Auto)"
                {
                    apiProtocol = "singbox";
                }
                else if (protocol.Contains("Direct")) // "Direct (MTU 1280)"
                {
                    apiProtocol = "direct";
                }
                // "None (Auto Detect MTU)" doesn't send the protocol parameter

                if (!string.IsNullOrEmpty(apiProtocol))
                {
                    urlBuilder.Append($"&protocol={apiProtocol}");
                }
            }

            if (!string.IsNullOrEmpty(mode))
            {
                urlBuilder.Append($"&mode={mode.ToLower()}");
            }
            
            string url = urlBuilder.ToString();

            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                LogToFile($"GENERATE WG CONFIG REQUEST (Attempt {attempt})", $"URL: {url}");
                try
                {
                    HttpResponseMessage response = await client.PostAsync(url, null); // POST with no body
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile("GENERATE WG CONFIG RESPONSE", body);

                    if (!response.IsSuccessStatusCode)
                    {
                        try
                        {
                            var error = JsonSerializer.Deserialize<AuthResponseMessage>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            return new GenerateConfigResponse { Success = false, Message = error?.Message ?? "Failed to generate config." };
                        }
                        catch
                        {
                            return new GenerateConfigResponse { Success = false, Message = BuildReadableError(response.StatusCode, body) };
                        }
                    }

                    return new GenerateConfigResponse { Success = true, WgConfig = body, Message = "Configuration received successfully from server." };
                }
                catch (Exception ex)
                {
                    LogToFile($"GENERATE WG CONFIG ERROR (Attempt {attempt})", ex.Message);
                    if (attempt == maxRetries)
                    {
                        var errorMessage = ex is TaskCanceledException || (ex.InnerException is TaskCanceledException)
                           ? "Connection timed out generating config. Please check your connection and try again."
                           : "An exception occurred: " + ex.Message;
                        return new GenerateConfigResponse { Success = false, Message = errorMessage };
                    }
                    await Task.Delay(1000 * attempt);
                }
            }
            return new GenerateConfigResponse { Success = false, Message = "An unknown error occurred while generating config." };
        }

        public static async Task<NorveNix.Models.UsageResponse?> GetUsageAsync()
        {
            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    LogToFile($"GET USAGE REQUEST (Attempt {attempt})", "(no body)");
                    HttpResponseMessage response = await client.GetAsync($"{baseUrl}/vpn/usage");
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile("GET USAGE RESPONSE", body);

                    response.EnsureSuccessStatusCode();

                    return await response.Content.ReadFromJsonAsync<NorveNix.Models.UsageResponse>();
                }
                catch (Exception ex)
                {
                    LogToFile($"GET USAGE ERROR (Attempt {attempt})", ex.Message);
                    if (attempt == maxRetries)
                    {
                         // Re-throw on the final attempt so the UI can catch it and display an error
                        throw new Exception("Failed to get usage data after multiple retries.", ex);
                    }
                    await Task.Delay(1000 * attempt);
                }
            }
             throw new Exception("An unknown error occurred while fetching usage data.");
        }

        private static async Task<(bool success, string message)> PostRequestAsync(string url, object payload)
        {
            string json = JsonSerializer.Serialize(payload);
            LogToFile($"POST REQUEST to {url}", "(body omitted)");

            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string body = await response.Content.ReadAsStringAsync();
                    LogToFile($"POST RESPONSE from {url} (Attempt {attempt})", body);

                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var responseMessage = JsonSerializer.Deserialize<AuthResponseMessage>(body, options);
                    
                    return (response.IsSuccessStatusCode, responseMessage?.Message ?? BuildReadableError(response.StatusCode, body));
                }
                catch (TaskCanceledException)
                {
                    // This is a timeout
                    LogToFile($"POST ERROR (Timeout) from {url} (Attempt {attempt})", $"Request timed out.");
                    if (attempt == maxRetries) // Last attempt
                    {
                        return (false, "Connection timed out. Please check your internet connection and the server status.");
                    }
                    await Task.Delay(1000 * attempt); // Wait before retrying
                }
                catch (Exception ex)
                {
                     LogToFile($"POST ERROR from {url} (Attempt {attempt})", ex.Message);
                      if (attempt == maxRetries) // Last attempt
                    {
                        return (false, "An unexpected error occurred: " + ex.Message);
                    }
                    await Task.Delay(1000 * attempt); // Wait before retrying
                }
            }
            return (false, "An unknown error occurred in PostRequestAsync.");
        }
        
        private static string BuildReadableError(System.Net.HttpStatusCode statusCode, string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("message", out var msgProp)) return $"Error ({(int)statusCode}): {msgProp.GetString()}";
                if (root.TryGetProperty("errors", out var errorsProp))
                {
                    var messages = errorsProp.EnumerateObject().SelectMany(p => p.Value.EnumerateArray().Select(v => v.GetString())).ToArray();
                    if (messages.Length > 0) return $"Error ({(int)statusCode}): {string.Join("\n", messages)}";
                }
            } catch(JsonException) { /* Not a JSON error */ }
            return $"Server returned status ({(int)statusCode}).";
        }
    }
}
