using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Linq;
using Renvevio.Request;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 工作流任务
    /// </summary>
    public class WorkflowTaskContext
    {
        #region 变量
        /// <summary>
        /// 指向Workflow对象凭据
        /// </summary>
        public string Credential { get; set; }

        /// <summary>
        /// 模板Id
        /// </summary>
        public int TemplateId { get; set; }

        /// <summary>
        /// 记录Id
        /// </summary>
        public int RecordId { get; set; }

        /// <summary>
        /// 假Id
        /// </summary>
        public int FakeId { get; set; }

        /// <summary>
        /// 工作流Id
        /// </summary>
		public int WorkflowId { get; set; }

        /// <summary>
        /// 活动Id
        /// </summary>
		public int ActivityId { get; set; }

        /// <summary>
        /// 任务Id
        /// </summary>
		public string TaskId { get; set; }

        /// <summary>
        /// 工作流工作实例Id
        /// </summary>
		public string InstanceId { get; set; }

        /// <summary>
        /// 数据单元
        /// </summary>
        public IList<DataSheetEntity> DataSheets { get; set; }

        /// <summary>
        /// 工作流工作实例
        /// </summary>
		public WorkFlowInstanceEntity WorkFlowInstance { get; set; }

        /// <summary>
        /// 工作流任务实例
        /// </summary>
		public WorkFlowTaskEntity WorkFlowTask { get; set; }

        /// <summary>
        /// 工作流
        /// </summary>
		public WorkFlowEntity WorkFlow { get; set; }

        /// <summary>
        /// 工作流活动
        /// </summary>
		public WorkFlowActivityEntity WorkFlowActivity { get; set; }

        /// <summary>
        /// 用户请求
        /// </summary>
        public WorkflowTaskRequest Request { get; set; }

        /// <summary>
        /// 提交的表单
        /// </summary>
        public DataSet FormInput { get; set; }

        /// <summary>
        /// 元数据
        /// </summary>
        public DataTable MetaData { get; set; }

        /// <summary>
        /// 抄送人列表
        /// </summary>
        public IList<int> CarbonCopys { get; set; }

        /// <summary>
        /// 附加数据
        /// </summary>
        public JObject Data { get; set; }

        /// <summary>
        /// 调用结果
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// 错误标记
        /// </summary>
        public bool Error { get; set; }

        /// <summary>
        /// 已经通知的对象
        /// </summary>
        public List<int> NotifyUser { get; set; }

        // The data source the record belongs to, for the settled-record index (not set by the core)
        public string DataSource { get; set; }
        #endregion

        #region 方法
        /// <summary>
        /// Pops and awaits steps one at a time until the stack empties, Terminate is called or
        /// Error is set. Null entries are skipped.
        /// </summary>
        public async Task Run()
        {
            while (!_terminate && !Error && _stack.Any())
            {
                var process = _stack.Pop();

                if (process != null)
                    await process();
            }

        }

        /// <summary>
        /// Stops Run before its next step; the step in progress still completes.
        /// </summary>
        public void Terminate()
        {
            _terminate = true;
        }

        /// <summary>
        /// Clears the stop flag and the pending steps; steps staged by Push but not committed
        /// remain.
        /// </summary>
        public void Reset()
        {
            _terminate = false;
            _stack.Clear();
        }

        /// <summary>
        /// Stages steps without queuing them; they run only after Commit().
        /// </summary>
        public WorkflowTaskContext Push(params Func<Task>[] process)
        {
            foreach (var method in process)
            {
                _reverse.Push(method);
            }

            return this;
        }

        /// <summary>
        /// Moves staged steps onto the run stack so they run in the order they were pushed, ahead
        /// of steps already queued.
        /// </summary>
        public void Commit()
        {
            while (_reverse.Any())
            {
                _stack.Push(_reverse.Pop());
            }
        }

        /// <summary>
        /// Queues the given steps directly so they run in argument order, before anything already
        /// queued.
        /// </summary>
        public void Commit(params Func<Task>[] process)
        {
            foreach (var method in Enumerable.Reverse(process))
            {
                _stack.Push(method);
            }
        }


        /// <summary>
        /// Run order is last in, first out; Commit methods reverse the input so callers see first
        /// in, first out.
        /// </summary>
        private readonly Stack<Func<Task>> _stack = new Stack<Func<Task>>();
        private readonly Stack<Func<Task>> _reverse = new Stack<Func<Task>>();
        private bool _terminate;
        #endregion

    }
}
