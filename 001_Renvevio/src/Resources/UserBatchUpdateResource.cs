/*
 * Batch update input pairing an array of user ids with an array of permission ids.
 */
namespace Renvevio.Resources {
    public class UserBatchUpdateResource {
        public int[] Users { get; set; }
        public int[] Permissions { get; set; }
    }
}
