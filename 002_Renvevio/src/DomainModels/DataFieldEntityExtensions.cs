
/*
 * Derives values from a DataFieldEntity. SpecId parses its string spec id, defaulting to 0, and
 * FormatString maps a numeric DataType code to a spreadsheet number-format string. In these
 * formats "@" marks text, and quoted parts such as "年" are printed literally.
 */
namespace Renvevio.DomainModels
{
    public static class DataFieldEntityExtensions
    {
        public static int SpecId(this DataFieldEntity entity)
        {
            // A null, empty, non-numeric or out-of-range spec id gives 0, the same result as an
            // actual "0".
            if (!int.TryParse(entity.SpecId, out var specId))
            {
                return 0;
            }

            return specId;
        }

        public static string FormatString(this DataFieldEntity entity)
        {
            // A null DataType, or any code not listed below, gives an empty string.
            if (entity.DataType.HasValue)
            {
                switch (entity.DataType)
                {
                    // Codes 101–106, and further down 501 and 601, all format as text "@".
                    case 101:
                    case 102:
                    case 103:
                    case 104:
                    case 105:
                    case 106:
                        return "@";
                    // The 3xx codes are numeric: 301 is an integer, 302 has two decimals, 304 is a
                    // percent, and 306–308 are thousands-separated amounts with a yuan sign, a
                    // dollar sign or no sign. Codes 303 and 305 are not listed and give "".
                    case 301:
                        return "0";
                    case 302:
                        return "0.00";
                    case 304:
                        return "0.00%";
                    case 306:
                        return "￥#,##0.00";
                    case 307:
                        return "$#,##0.00";
                    case 308:
                        return "#,##0.00";
                    // The 4xx codes are dates and times. Codes 421–432 are zero-padded mm/dd forms
                    // of lower codes; for example, 406 gives "yyyy-m-d" and 424 gives
                    // "yyyy-mm-dd".
                    case 401:
                        return "yyyy";
                    case 402:
                        return "yyyy\"年\"";
                    case 403:
                        return "yyyy-m";
                    case 404:
                        return "yyyy/m";
                    case 405:
                        return "yyyy\"年\"m\"月\"";
                    case 421:
                        return "yyyy-mm";
                    case 422:
                        return "yyyy/mm";
                    case 423:
                        return "yyyy\"年\"mm\"月\"";
                    case 424:
                        return "yyyy-mm-dd";
                    case 425:
                        return "yyyy/mm/dd";
                    case 412:
                        return "m\"月\"";
                    case 406:
                        return "yyyy-m-d";
                    case 407:
                        return "yyyy/m/d";
                    case 408:
                        return "yyyy\"年\"m\"月\"d\"日\"";
                    case 426:
                        return "yyyy\"年\"mm\"月\"dd\"日\"";
                    case 413:
                        return "m-d";
                    case 414:
                        return "m/d";
                    case 427:
                        return "mm-dd";
                    case 428:
                        return "mm/dd";
                    case 415:
                        return "m\"月\"d\"日\"";
                    case 429:
                        return "mm\"月\"dd\"日\"";
                    // In these date-time patterns, the "mm" after "h:" stands for minutes, not
                    // months.
                    case 409:
                        return "yyyy-m-d h:mm:ss";
                    case 430:
                        return "yyyy-mm-dd h:mm:ss";
                    case 410:
                        return "yyyy/m/d h:mm:ss";
                    case 431:
                        return "yyyy/mm/dd h:mm:ss";
                    case 411:
                        return "yyyy\"年\"m\"月\"d\"日\" h\"时\"mm\"分\"ss\"秒\"";
                    case 432:
                        return "yyyy\"年\"mm\"月\"dd\"日\" h\"时\"mm\"分\"ss\"秒\"";
                    case 416:
                        return "h:mm";
                    case 417:
                        return "h\"时\"mm\"分\"";
                    case 418:
                        return "h:mm:ss";
                    case 419:
                        return "h\"时\"mm\"分\"ss\"秒\"";
                    case 501:
                    case 601:
                        return "@";
                }
            }

            return string.Empty;
        }
    }
}
