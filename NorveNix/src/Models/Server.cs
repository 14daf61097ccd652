namespace NorveNix.Models
{
    public class Server
    {
        public string code { get; set; }
        public string country { get; set; }
        public string city { get; set; }
    }
}
