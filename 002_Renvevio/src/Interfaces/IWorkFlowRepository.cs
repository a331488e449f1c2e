using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 工作流数据库操作接口
    /// </summary>
    public interface IWorkFlowRepository : IRepositoryBase
    {
        /// <summary>
        /// 获取工作流类型
        /// </summary> 
        Task<IList<CategoryEntity>> GetWorkFlowCategorys();

        /// <summary>
        /// 获取工作流
        /// </summary> 
        Task<IList<WorkFlowEntity>> GetWorkFlows();

        /// <summary>
        /// 根据Id获取工作流类型
        /// </summary>
        Task<CategoryEntity> GetWorkFlowCategoryById(int id);

        /// <summary>
        /// 获取分页工作流列表
        /// </summary>
        /// <param name="request">请求参数</param>
        Task<PagingResult<WorkFlowEntity>> GetWorkFlowList(WorkFlowPagingRequest request);

        /// <summary>
        /// 根据Id查找工作流
        /// </summary>
        Task<WorkFlowEntity> GetWorkFlowById(int id);

        /// <summary>
        /// 查询工作流
        /// </summary>
        Task<WorkFlowEntity> QueryWorkFlow(Expression<Func<WorkFlowEntity, bool>> predicate);

        /// <summary>
        /// 工作流属性查询
        /// </summary> 
        Task<WorkFlowEntity> GetWorkFlowAttribute(int id);
         
        /// <summary>
        /// 工作流属性更新
        /// </summary> 
        Task UpdateWorkFlowAttribute(WorkFlowEntity entity);

        /// <summary>
        /// 工作流名称更新
        /// </summary>
        Task UpdateWorkFlowName(WorkFlowEntity entity);

        /// <summary>
        /// 工作流名称排序更新
        /// </summary>
        Task UpdateWorkFlowSeq(WorkFlowEntity entity);

        /// <summary>
        /// 工作流位置偏移
        /// </summary>
        Task UpdateWorkFlowPosition(WorkFlowEntity entity);

        /// <summary>
        /// 移除目录/工作流
        /// </summary> 
        Task DeleteWorkFlow(WorkFlowEntity entity);

        /// <summary>
        /// 新增工作流
        /// </summary>
        Task AddWorkFlow(WorkFlowEntity entity);

        /// <summary>
        /// 更新工作流
        /// </summary>
        Task UpdateWorkFlow(WorkFlowEntity entity);

        /// <summary>
        /// 检查工作流线路指令
        /// </summary>
        Task<string> CheckWorkFlowDirectionCommand(WorkFlowDirectionEntity entity,object profile);

        /// <summary>
        /// 根据实体Id获取在工作流树上的全路径(编号)
        /// </summary>
        Task<IList<int>> GetWorkFlowCategoryPath(int id);

        /// <summary>
        /// 获取工作流环节集合
        /// </summary>
        Task<IList<WorkFlowActivityEntity>> GetWorkflowActivities(int id, Expression<Func<WorkFlowActivityEntity, WorkFlowActivityEntity>> selector = null);

        /// <summary>
        /// 查询环节
        /// </summary>
        Task<IList<WorkFlowActivityEntity>> QueryWorkFlowActivities(Expression<Func<WorkFlowActivityEntity, bool>> predicate);

        /// <summary>
        /// 获取工作流实例列表
        /// </summary> 
        /// <param name="request">分页搜索的请求参数</param>
        Task<PagingResult<WorkFlowInstanceEntity>> GetWorkflowInstanceList(WorkflowInstancePagingRequest request);

        /// <summary>
        /// 获取工作流对象
        /// </summary>
        /// <param name="id">主键Id</param>
        Task<WorkFlowInstanceEntity> GetWorkFlowInstance(string id);  

        /// <summary>
        /// 创建工作流实例
        /// </summary>
        Task AddWorkFlowInstance(WorkFlowInstanceEntity entity);

        /// <summary>
        /// 更新工作流实例(废弃)
        /// </summary>
        [Obsolete]
        Task UpdateWorkFlowInstance(WorkFlowInstanceEntity entity);

        /// <summary>
        /// 删除工作流实例
        /// </summary>
        Task DeleteWorkFlowInstance(WorkFlowInstanceEntity entity);

        /// <summary>
        /// 根据条件查找单条工作流步骤(废弃)
        /// </summary>
        [Obsolete]
        Task<WorkFlowTaskEntity> QueryWorkflowTask(Expression<Func<WorkFlowTaskEntity, bool>> predicate);

        /// <summary>
        /// 创建工作流步骤
        /// </summary>
        /// <param name="entity">工作流对象</param>
        Task AddWorkflowTask(WorkFlowTaskEntity entity);

        /// <summary> 
        /// 创建工作流步骤日志
        /// </summary>
        /// <param name="entity">工作流对象</param>
        Task AddWorkflowTaskLog(WorkFlowTaskLogEntity entity);

        /// <summary>
        /// 更新工作流步骤(废弃)
        /// </summary>
        /// <param name="entity">要更新的工作流步骤</param>
        [Obsolete]
        Task UpdateWorkflowTask(WorkFlowTaskEntity entity);

        /// <summary>
        /// 根据条件查找工作流时间轴 
        /// </summary>
        Task<IList<WorkFlowTaskLogEntity>> GetWorkflowSchedule(Expression<Func<WorkFlowTaskLogEntity, bool>> predicate);
         
        /// <summary>
        /// 查询至多一条工作流环节信息
        /// </summary>
        /// <param name="predicate">核心查询，最好是一个定值</param>
        /// <returns>工作流环节实体/工作流实体</returns>
        Task<object> GetWorkflowStepInfoAsync(Expression<Func<WorkFlowTaskEntity, bool>> predicate);

        /// <summary>
        /// 筛选工作流步骤
        /// </summary>
        Task<IList<int>> GetWorkflowStep(Expression<Func<WorkFlowTaskEntity, bool>> predicate);

        /// <summary>
        /// 获取工作流任务列表
        /// </summary>  
        /// <param name="request">分页搜索的请求参数</param>
        Task<PagingResult<WorkFlowTaskEntity>> GetWorkflowTaskList(WorkflowTaskPagingRequest request);

        /// <summary>
        /// 查找工作流任务列表
        /// </summary> 
        Task<IList<WorkFlowTaskEntity>> GetWorkflowTasks(string instanceId, Expression<Func<WorkFlowTaskEntity, WorkFlowTaskEntity>> taskSelector = null);

        /// <summary>
        /// 工作流任务回退撤销操作
        /// </summary>
        Task RollbackWorkflowTask(WorkFlowTaskEntity entity, int operation);

        /// <summary>
        /// 工作流任务回退
        /// </summary>
        Task<WorkFlowTaskEntity> RollbackWorkflowTask(WorkFlowTaskEntity entity);

        /// <summary>
        /// 获取下一个工作流环节
        /// </summary> 
        Task<(WorkFlowActivityEntity nextActivity, IList<WorkFlowActivityEntity> ccActivities)> GetNextWorkFlowActivity(string taskId, int workflowId, JObject data, UserContext profile, bool carbonCopy = false);

        /// <summary>
        /// 根据配置的权限行为获取可能的人员
        /// </summary>
        /// <param name="roles">角色集</param>
        /// <param name="departmentType">部门限制</param>
        /// <param name="deptId">部门编号</param>
        Task<IList<int>> GetWorkFlowLimitedUser(string roles, int departmentType, int deptId);

        /// <summary>
        /// 根据指定名称获取用户集合
        /// </summary>
        Task<IList<int>> GetWorkFlowLimitedUser(IList<string> names);

        /// <summary>
        /// 获取工作流环节
        /// </summary> 
        Task<WorkFlowActivityEntity> QueryWorkFlowActivity(Expression<Func<WorkFlowActivityEntity, bool>> predicate);

        /// <summary>
        /// 获取工作流权限集合
        /// </summary>
        /// <param name="id">工作流Id</param>
        Task<IList<IdNameUnitResource>> GetWorkFlowPermission(int id);

        /// <summary>
        /// 更新工作流权限集合
        /// </summary>
        /// <param name="id">工作流Id</param>
        /// <param name="list">更新的工作流权限集合</param>
        Task UpdateWorkFlowPermission(int id, IList<IdNameUnitResource> list);
        Task GrabPermissionAsync(IList<IdNameUnitResource> list, int id);

        /// <summary>
        /// 获取流转信息
        /// </summary>
        Task<Object> GetWorkFlowTransferData(string id);

        /// <summary>
        /// 回退或撤销任务
        /// </summary>
        Task<List<string>> ChangeTaskStateAsync(int uid, WorkflowTaskState state, IList<string> list);

        /// <summary>
        /// 获取下一个工作流任务步骤
        /// </summary>
        /// <param name="context">传入的任务上下文</param>
        /// <param name="unique">是否只获取一个直接的下一个步骤</param>
        Task GetNextStepAsync(WorkflowTaskContext context, UserContext profile, bool unique);

        /// <summary>
        /// 获取抄送步骤
        /// </summary>
        /// <param name="context">传入的任务上下文</param>
        Task GetCarbonCopyStepsAsync(WorkflowTaskContext context, UserContext profile);

        /// <summary>
        /// 获取流程意见表
        /// </summary>
        /// <param name="recordId">工作流任务关联的对象Id</param>
        /// <param name="entity">环节实体</param>
        Task<DataTable> GetWorkFlowOpinionAsync(int recordId, WorkFlowActivityEntity entity);

        /// <summary>
        /// 工作流消息下发
        /// </summary>
        /// <param name="currentActivity">审核完成的环节</param>
        /// <param name="currentTask">审核完成的任务</param>
        /// <param name="newTaskEntities">即将创建的任务</param>
        /// <param name="profile">操作者上下文</param>
        Task<IReadOnlyList<int>> WorkFlowMsgAlertAsync(WorkFlowActivityEntity currentActivity, WorkFlowTaskEntity currentTask, List<WorkFlowTaskEntity> newTaskEntities, UserContext profile);

        /// <summary>
        /// 获取工作流任务列表
        /// </summary>
        /// <param name="request">参数请求</param>
        /// <param name="predicate">查询条件</param>
        Task<PagingResult<WorkFlowTaskEntity>> GetWorkFlowTaskListAsync(WorkflowTaskPagingRequest request, Expression<Func<WorkFlowTaskEntity, bool>> predicate);

        /// <summary>
        /// 获取工作流实例列表
        /// </summary> 
        /// <param name="request">分页搜索的请求参数</param>
        Task<PagingResult<WorkFlowInstanceEntity>> GetWorkFlowInstanceListAsync(WorkflowInstancePagingRequest request);

        /// <summary>
        /// 查找工作流结构
        /// </summary>
        Task<WorkFlowEntity> GetWorkFlowStructureAsync(Expression<Func<WorkFlowEntity, bool>> predicate);

        /// <summary>
        /// 删除工作流关联数据
        /// </summary>
        Task DeleteWorkFlowDataAsync(IList<WorkFlowInstanceEntity> workFlowInstances);

        /// <summary>
        /// 推动工作流任务下一步
        /// </summary>
        /// <param name="entity">工作步骤定位</param> 
        /// <returns>创建的任务集合</returns>
        Task<IReadOnlyCollection<int>> PushWorkflowTaskAsync(WorkFlowTaskEntity entity);

        /// <summary>
        /// 判断工作流任务能否自动转发
        /// </summary>
        /// <param name="task">工作任务</param> 
        /// <param name="activity">工作环节</param> 
        /// <returns>是否可以自动转发</returns>
        Task<bool> CanAutoForwardAsync(WorkFlowTaskEntity task, WorkFlowActivityEntity activity);

        /// <summary>
        /// 获取流出线路
        /// </summary>
        /// <param name="start">开始节点环节实体</param>
        Task<IReadOnlyDictionary<WorkFlowDirectionEntity, CommandEntity>> GetOutDirectionsAsync(WorkFlowActivityEntity start);

        /// <summary>
        /// 获取下一步工作流环节
        /// </summary> 
        Task<IReadOnlyCollection<WorkFlowActivityEntity>> GetNextWorkFlowActivity(IReadOnlyDictionary<WorkFlowDirectionEntity, CommandEntity> directions, int rid); 

        /// <summary>
        /// 解析环节处理者
        /// <para>业务：通过点击右侧的权限分配，配置的行为，获取所有可能的人员集合</para>
        /// </summary> 
        Task<IReadOnlyCollection<int>> GetTaskHandlerFromStoreAsync(WorkFlowTaskEntity task, WorkFlowActivityEntity activity);

        /// <summary>
        /// 切换工作流状态
        /// </summary>
        /// <param name="id">要变更的任务id</param> 
        /// <param name="from">起始原状态</param>
        /// <param name="to">变更到的状态</param> 
        Task<bool> UpdateWorkflowTaskStateAsync(string id, int uid, WorkflowTaskState from, WorkflowTaskState to);

        /// <summary>
        /// 克隆基本工作流任务
        /// </summary>
        /// <param name="current">当前任务</param>
        /// <param name="nextActivity">下一个环节</param>
        WorkFlowTaskEntity CreateNewWorkflowTask(WorkFlowTaskEntity current, WorkFlowActivityEntity nextActivity);

        /// <summary>
        /// 生成工作流流转描述
        /// </summary>
        /// <param name="sheet">实体配置表</param>
        /// <param name="recordId">实体编号</param>
        /// <param name="type">参数类型: 0 - Id;1 - Index。</param>
        /// <param name="fields">要取值的列</param>
        Task<string> BuildTaskNote(DataSheetEntity sheet, int recordId, int type, string fields);

        /// <summary>
        /// 创建下一个工作流任务信息
        /// </summary> 
        Task<IDictionary<WorkFlowTaskEntity, WorkFlowTaskLogEntity>> CreateNextWorkflowTask(WorkFlowTaskEntity task, WorkFlowActivityEntity currentActivity, WorkFlowActivityEntity nextActivity, int uid, int recordId, IReadOnlyCollection<int> handlers, string note);

        /// <summary>
        /// 尝试克隆一个工作流任务日志
        /// </summary>
        Task<WorkFlowTaskLogEntity> TryCreateWorkflowTaskLog(WorkFlowTaskEntity task, WorkFlowActivityEntity activity, int uid, DateTime dealdate);
    }
}
