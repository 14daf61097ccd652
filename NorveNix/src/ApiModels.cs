using System.Collections.Generic;
using NorveNix.Models;

namespace NorveNix
{
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Token { get; set; }
        public UserData Data { get; set; }
    }

    public class AuthResponseMessage
    {
        public string Message { get; set; }
    }

    public class Plan
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public class PlansApiResponse
    {
        public List<Plan> Data { get; set; }
    }

    public class ServersApiResponse
    {
        public List<Server> Data { get; set; }
    }

    public class ServerDetailsResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public Server Data { get; set; }
    }

    public class GenerateConfigResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string WgConfig { get; set; }
    }

    public static class UserSession
    {
        public static UserData CurrentUser { get; private set; }

        public static void StartSession(UserData user) => CurrentUser = user;
    }
}
