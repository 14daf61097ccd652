using System.Drawing;

namespace NorveNix
{
    public class ServerInfo
    {
        public string Name { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string IpAddress { get; set; }
        public Point MapCoordinates { get; set; }
        public int UdpValue { get; set; }
        public int TcpValue { get; set; }
    }

    public enum SocialService { None, VoiceChat, Instagram, WhatsApp }

    public enum CustomMessageBoxType { Information, Warning, Error }
}
