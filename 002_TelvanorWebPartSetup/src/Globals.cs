namespace Telvanor.WebPart.Setup
{
    /// <summary>
    /// Values the wizard steps share.
    /// </summary>
    public static class Globals
    {
        public static bool InstallationSuccessfull { get; set; }
        public static int Port { get; set; }
    }
}
