/*
 * Holds switches that disable parameter binding for expression conditions: all of it, the master
 * part only, or the non-master part only.
 */
namespace Renvevio.Options
{
    //扩展表达式条件选项
    public sealed class ExpressionContextOption
    {

        /// <summary>
        /// Every flag defaults to false; EnableExtendIn is not a constructor argument and starts
        /// false.
        /// </summary>
        public ExpressionContextOption(bool disableAll = false, bool disableMaster = false, bool disableNonMaster = false)
        {
            DisableParameterBinding = disableAll;
            DisableMasterParameterBinding = disableMaster;
            DisableNonMasterParameterBinding = disableNonMaster;
        }

        public bool DisableParameterBinding { get; set; }

        public bool DisableMasterParameterBinding { get; set; }

        public bool DisableNonMasterParameterBinding { get; set; }

        public bool EnableExtendIn { get; set; }
    }
}
