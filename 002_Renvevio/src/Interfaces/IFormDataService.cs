/*
 * Processes add and update submissions whose data sits in a DataSet, checked against a list of
 * DataSheetEntity templates for a UserContext, and returns a DataSet.
 */
using System.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IFormDataService
    {
        /// <summary>
        /// 添加，固定模式下以记录为单位，序列模式下则不一定
        /// </summary>
        /// <param name="template"></param>
        /// <param name="dataSet"></param>
        /// <param name="profile"></param>
        /// <returns></returns>
        Task<DataSet> ProcessAddFormAsync(IList<DataSheetEntity> template, DataSet dataSet,
            UserContext profile, bool workflow = false);

        /// <summary>
        /// Unlike ProcessAddFormAsync, this method takes no workflow flag.
        /// </summary>
        Task<DataSet> ProcessUpdateFormAsync(IList<DataSheetEntity> template, DataSet dataSet,
            UserContext profile);
    }
}
