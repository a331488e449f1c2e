/*
 * Summary of a serial number spec that adds save, state and Advanced flags, prefix, sequence
 * length and date type to DataSpecSummaryResource.
 */
namespace Renvevio.Resources {
    public class ShortDataSpecSerialResource : DataSpecSummaryResource {
        public bool IsSaveActive { get; set; }

        public bool State { get; set; }

        public bool Advanced { get; set; }

        public string Prefix { get; set; }

        public int SeqLength { get; set; }

        public int? DateType { get; set; }

        /// <summary>
        /// DateString has no backing field and is recomputed on every read, so it always reflects
        /// the current DateType and Advanced; Newtonsoft.Json writes it in output.
        /// </summary>
        public string DateString => ConvertDateType(DateType);

        public string Creator { get; set; }
        public System.DateTime? CreateDate { get; set; }

        /// <summary>
        /// Returns "---" whenever Advanced is true, before looking at type; otherwise codes 6 to 11
        /// pick a format, e.g. 8 gives "yyMMdd" and 11 gives "yyyyMMdd", while null or any other
        /// code leaves the empty string.
        /// </summary>
        string ConvertDateType(int? type) {
            var result = string.Empty;
            if (this.Advanced) return "---";

            if (type.HasValue) {
                switch (type.Value) {
                    case 6:
                        result = "yy";
                        break;
                    case 7:
                        result = "yyMM";
                        break;
                    case 8:
                        result = "yyMMdd";
                        break;
                    case 9:
                        result = "yyyy";
                        break;
                    case 10:
                        result = "yyyyMM";
                        break;
                    case 11:
                        result = "yyyyMMdd";
                        break;
                }
            }

            return result;
        }
    }
}
