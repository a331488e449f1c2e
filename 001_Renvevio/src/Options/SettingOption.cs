/*
 * Holds the default and user settings file names and the image file patterns, plus the system
 * login name and an animation switch.
 */
namespace Renvevio.Options
{
    public class SettingOption
    {
        public const string DefaultSettingFile = "appsettings.json";

        public const string UserSettingFile = "config_user.json";

        /// <summary>
        /// Each pattern ends in .* so a file search matches the image under that base name with any
        /// extension.
        /// </summary>
        public const string Logo = "image0.*";

        public const string Background = "image1.*";

        public const string Mobile = "image3.*";

        public const string TabLogo = "image4.*";

        public string SystemLoginName { get; set; }

        public bool Animation { get; set; }
    }
}
