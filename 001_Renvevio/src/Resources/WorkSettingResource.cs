/*
 * Holds a work setting's name and an image string.
 */
namespace Renvevio.Resources {
    public class WorkSettingResource {
        public string Name { get; set; }
        public string Image { get; set; }
    }
}
