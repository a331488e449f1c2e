/*
 * Describes one workflow activity in full: its handlers and roles, the form areas they may
 * operate, view and annotate, and its alert, message, rollback and button settings. It also holds
 * the activity's place and look on the chart. Several settings pair an int type code with an
 * id-name list, and several pair an id with its id-name or object form, such as MessageSpecId with
 * MessageSpec or AutoCommandId with AutoCommand.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Renvevio.DomainModels;

namespace Renvevio.Resources
{
    public class WorkFlowActivityResource
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public string Name { get; set; }

        public int Type { get; set; }

        public int TemplateId { get; set; }
        public string TemplateName { get; set; }

        public bool Back { get; set; }

        public bool SendSms { get; set; }


        public int DealType { get; set; }

        public List<IdNameUnitResource> Role { get; set; }

        //动态运行，固定参与者为本次办理任务的人员
        //可动态选人，固定角色为本次办理任务的人员的部门角色
        public bool SameRole { get; set; }

        /// <summary>
        /// Each area pairs an int type code with an id-name list, the same way for the operation,
        /// view and note areas.
        /// </summary>
        public int OperAreaType { get; set; }
        public List<IdNameUnitResource> OperArea { get; set; }

        public int ViewAreaType { get; set; }
        public List<IdNameUnitResource> ViewArea { get; set; }

        public int NoteAreaType { get; set; }
        public List<IdNameUnitResource> NoteArea { get; set; }

        public List<IdNameUnitResource> CarbonCopy { get; set; }

        public bool MsgAlert { get; set; }

        [JsonProperty("auto")] public bool Auto { get; set; }

        public bool ReDo { get; set; }

        public bool Cancel { get; set; }

        //通过邮件发送办理书
        public bool SendEmail { get; set; }

        //公用简单选人格式
        public string DefaultAreaId { get; set; }
        public string DefaultAreaValue { get; set; }

        //审批流程步骤中的待办是否批量批准
        //主要用于单选人的情况
        public bool BatchSubmit { get; set; }

        //协商等待改为程序自动触发，当其余所有人员已完成办理后自动唤醒
        public bool UnPause { get; set; }

        //超时时长单位 1：小时 2：天
        public int AlertUnit { get; set; }


        public int AlertDay { get; set; }

        public int DeadDay { get; set; }

        //是否达到超时提醒时间
        public bool IsUrge { get; set; }

        //达到超时时间
        public bool IsPrompt { get; set; }

        //用于打印时区分用户选项
        public int NameType { get; set; }

        /// <summary>
        /// OrgType and Formula are int lists that stay null until they are set.
        /// </summary>
        public List<int> OrgType { get; set; }

        ////办理完毕，返回发起人
        public bool BackMsg { get; set; }
        //退回上一环节时有人发起时回退到发起环节
        public bool BackStart { get; set; }

        public bool IsMessage { get; set; }
        //消息模版
        public int? MessageSpecId { get; set; }
        /// <summary>
        /// Id-name pair held next to MessageSpecId for the message template.
        /// </summary>
        public IdNameUnitResource MessageSpec { get; set; }
        //全部意见标题
        public string OpinionTitle { get; set; }

        public string ForwardButton { get; set; }

        public string BackButton { get; set; }
        //退回指定环节
        public string RollbackSpecId { get; set; }

        /// <summary>
        /// Id-name form held next to the string RollbackSpecId.
        /// </summary>
        public IdNameUnitResource RollbackSpec { get; set; }

        /// <summary>
        /// UserIdType is a short, while the other type codes here, such as OperAreaType and
        /// NameType, are int.
        /// </summary>
        public short UserIdType { get; set; }

        public List<IdNameUnitResource> User { get; set; }
        //活动图形
        public string Figure { get; set; }
        //活动颜色
        public string Fill { get; set; }
        //在工作流流程图上的位置
        public string Loc { get; set; }
        //图形标记
        public int Key { get; set; }
        //描述 0：操作前 1：操作后 2：无流转设置
        public string Text { get; set; }

        public string FailMessage { get; set; }

        public string Illustration { get; set; }

        public int RecordOperateType { get; set; }

        public bool IsTemplate { get; set; }
        /// <summary>
        /// OpinionId, like RollbackSpecId and DefaultAreaId, is held as a string, not an int.
        /// </summary>
        public string OpinionId { get; set; }

        /// <summary>
        /// MessageTarget is nullable, so an unset target stays null rather than 0.
        /// </summary>
        public int? MessageTarget { get; set; }

        public List<int> Formula { get; set; }

        public bool Delete { get; set; }

        public int ForwardOption { get; set; }

        /// <summary>
        /// ExecRightType is nullable but starts at 0, so it is null only when it is set to null.
        /// </summary>
        public int? ExecRightType { get; set; } = 0;

        /// <summary>
        /// AutoCommandId sits beside AutoCommand, which carries the full command resource.
        /// </summary>
        public int AutoCommandId { get; set; }
        public CommandResource AutoCommand { get; set; }
    }
}
