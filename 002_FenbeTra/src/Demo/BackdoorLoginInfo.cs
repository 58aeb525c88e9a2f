namespace FenbeTra.Source.Demo
{
    /// <summary>
    /// Connection details of the demo login.
    /// </summary>
    public class BackdoorLoginInfo
    {
        public string hostname;

        public int? port;

        public string username;

        public string password;
    }
}
