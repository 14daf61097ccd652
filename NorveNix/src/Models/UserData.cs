using System.Collections.Generic;

namespace NorveNix.Models
{
    public class UserData
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public List<Subscription> Subscriptions { get; set; } = new List<Subscription>();
    }

    public class Subscription
    {
        public int Id { get; set; }
        public string Status { get; set; }
    }

    public class UsageResponse
    {
        public long UsedBytes { get; set; }
        public long TotalBytes { get; set; }
    }
}
