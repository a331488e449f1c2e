/*
 * Holds system login display settings: a login name, an animation flag, a login image and a
 * background image.
 */
namespace Renvevio.Resources {
    public class SystemSettingResource {
        public string SystemLoginName { get; set; }
        public bool Animation { get; set; }
        public string SystemLoginImage { get; set; }
        public string BackgroundImage { get; set; }
    }
}
