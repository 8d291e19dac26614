namespace cb0tServer
{
    /// <summary>
    /// The built-in web server's settings, read with CoreSettings from data/settings.xml.
    /// </summary>
    internal static class WebServerSettings
    {
        public static bool enabled = false;
        public static ushort port = 8080;
    }
}
