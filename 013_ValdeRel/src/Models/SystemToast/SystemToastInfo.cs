using System;
using System.Collections.Generic;

namespace ValdeRel.Models.SystemToast
{
    /// <summary>
    /// 系统通知
    /// </summary>
    public class SystemToastInfo
    {
        /// <summary>
        /// 消息ID
        /// </summary>
        /// <value>The identifier.</value>
        public string id { get; set; }
        /// <summary>
        /// 系统通知内容
        /// </summary>
        /// <value>The content.</value>
        public SystemToastContent content { get; set; }
    }

    /// <summary>
    /// 系统通知发布内容
    /// </summary>
    public class SystemToastContent
    {
        /// <summary>
        /// 按钮
        /// </summary>
        public List<ButtonsItem> buttons { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string title { get; set; }
        /// <summary>
        /// 内容
        /// </summary>
        public string content { get; set; }
        /// <summary>
        /// 活动Code
        /// </summary>
        public string activityCode { get; set; }
        /// <summary>
        /// 弹窗内容文本排序
        /// </summary>
        public int sort { get; set; }
    }

    /// <summary>
    /// 动作按钮
    /// </summary>
    public class ButtonsItem
    {
        /// <summary>
        /// 按钮行为
        /// </summary>
        public string action { get; set; }

        /// <summary>
        /// 按钮组合事件，当收到name+“,”+year+","+ month+","+day,作为点击按钮行为数据
        /// </summary>
        public string actionCombination { get; set; }
        /// <summary>
        /// 按钮文本
        /// </summary>
        public string text { get; set; }
        /// <summary>
        /// 按钮类型 ignore:取消提醒按钮 srminder:提醒一下 link:链接 extst:超链接
        /// </summary>
        public string type { get; set; }
    }

    /// <summary>
    /// 按钮点击传递给换肤参数
    /// </summary>
    public class ToastCallbackInfo
    {
        /// <summary>
        /// 系统通知内容
        /// </summary>
        public SystemToastInfo ToastInfo { get; set; }
        /// <summary>
        /// 按钮点击信息
        /// </summary>
        public ButtonsItem ActiveButton { get; set; }
        /// <summary>
        /// 注册行为
        /// </summary>
        public string RegisterAction { set; get; }
        /// <summary>
        /// 方法点击行为
        /// </summary>
        public string ActiveAction { get; set; }
        /// <summary>
        /// 更新状态
        /// </summary>
        public ToastStatus UpdateStatus { set; get; }

    }

    /// <summary>
    /// Persisted toast record; LastShowTime is null until the toast has been shown.
    /// </summary>
    public class ToastStorage
    {
        public string Id { set; get; }
        /// <summary>
        /// 核心信息
        /// </summary>
        public SystemToastInfo ToastInfo { set; get; }
        /// <summary>
        /// Toast状态，进行相应操作或者已操作
        /// </summary>
        public ToastStatus Status { set; get; }
        /// <summary>
        /// 上次触发时间
        /// </summary>
        public DateTime? LastShowTime { set; get; }
    }

}
