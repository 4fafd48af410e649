namespace QUATELIN.GenUtils
{
    /// <summary>
    /// Names of the elements of Settings.xml.
    /// </summary>
    public class ApplicationSettings
    {
        public const string AllowedIPs = "AllowedIPs";
        public const string DeniedIPs  = "DeniedIPs";
    }
}
