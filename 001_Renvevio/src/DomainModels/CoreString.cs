namespace Renvevio.DomainModels
{
    /// <summary>
    /// Members take consecutive values from 0 in order, so inserting anything but at the end
    /// renumbers all later codes.
    /// </summary>
    public enum CoreString
    {
        Admin = 0x000,
        Avatar,
        Email,
        Collection,
        Category,//目录
        Chart,//图表
        Combo,//下拉列表
        Control,//可列表表控件
        Credential,//凭据
        DataSpec,//数据规范
        Department,//组织
        ParentDepartment,//上级组织
        ParentCategory,//上级目录
        Field,//字段
        File,//文件
        LinkServer,//链接服务器
        List,//列表规范
        Permission,//权限
        QueryFormula,//报表
        Report,//统计报表
        Role,//角色
        Serial,//自动编号
        Switch,//开关
        Sheet,//单据
        StoredProcedure,//存储过程
        Template,//主控单元
        VirtualTemplate,//视图数据源
        TemplatePermission,//模板权限
        TemplateJson,
        TemplateAttribute,//模板属性
        TemplateStruct,//模板字典
        User,//用户
        UserName,//账号
        UserLoginName,//UserLoginName
        UserPermission,//用户权限
        View,//视图
        CombineView,//合并视图
        WorkFlow,//工作流规范
        WorkFlowActivity,//工作流规范节点
        WorkFlowInstance,//工作流工作实例
        WorkFlowTask,//工作流工作实例任务
        WorkFlowSchedule,//工作流任务计划
        WriteFormula,//数据报表
        RegisteredObject,
        LockFilter,
        WorkSetting,
        Information,//文章
        TemplateConnect,//暂时的模板连接图
        TemplateAction,//动作
        TemplateCode,//扩展代码规范
        TemplateLink,
        TemplateStyle,//模板样式
        TemplateLabel,//标签
        TemplateEmail,//模板邮件
        DataFieldCondition,//数据字段条件
        Log,//操作日志
        ChartPermission,//图表权限
        TemplateFieldDataSpec,//字段数据规范
        RoleDepartment,//角色对应部门
        TemplateChart,//模板图表关联
        Warning,//警报
        ExternalData,//数据交换
        WorkFlowPermission,//工作流权限
        Check,
        Tree,
        Strategy,//策略
        LinkTarget,//链接对象
        LoginUser,//登录用户，只有登录的标准网信账号
        TemplateMobile,//模板移动端布局
        SyncOrganizationLog,//同步组织结构日志
        Classification ,//辅助分类
        Project,//项目管理
        CronJob,//任务调度

        /// <summary>
        /// Appended after CronJob so that earlier values keep their numbers.
        /// </summary>
        ApiServer,//Api管理
        ApiCall,//Api调用线
        LicenseNotFound,//发送许可证通知
        OpUserLogin,//登录
        OpUserAppLogin,//App登录日志
        OpUserAppLoginBind,//App登录绑定
        OpUserLogout,//登出
        OpObjectCreate,//创建对象
        OpObjectUpdate,//修改对象
        OpObjectDelete,//删除对象
        OpObjectReSet,//重置对象
        OpObjectExport,//导出数据
        OpObjectImport,//导数据入


    }
}
