/*
 * Holds mutable per-operation state, such as data sheets, ids, a pending error and users to
 * notify, that other services read and write. Config applies a caller's delegate to this instance
 * so several properties can be set in one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renvevio.Interfaces;
using Renvevio.DomainModels;

namespace Renvevio.Services
{
    public class WorkContextProvider : IWorkContextProvider
    {
        public IList<DataSheetEntity> DataSheets { get; set; }

        public object Param { get; set; }

        public int Timing { get; set; }

        public int ActivityId { get; set; }

        public int TemplateId { get; set; }

        public int RecordId { get; set; }

        public int FakeId { get; set; }

        /// <summary>
        /// When this is not null, WorkScope writes it to the database on dispose.
        /// </summary>
        public ErrorLogEntity Error { get; set; }

        public List<int> Formulas { get; set; }

        /// <summary>
        /// 需要通知的用户
        /// </summary>
        public List<int> NotifyUser { get; set; } = new List<int>(); 

        public void Config(Action<IWorkContextProvider> action)
        {
            action.Invoke(this);
        }
    }
}
