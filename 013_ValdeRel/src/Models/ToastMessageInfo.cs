using System.Collections.Generic;

namespace ValdeRel.Models
{
    /// <summary>
    /// 用于后缀显示Toast消息
    /// </summary>
    public class ToastMessageInfo
    {
        /// <summary>
        /// 消息名称
        /// </summary>
        public string name { set; get; }
        /// <summary>
        /// 标题
        /// </summary>
        public string title { set; get; }
        /// <summary>
        /// 消息通知ID
        /// </summary>
        public string notificationId { set; get; }
        /// <summary>
        /// 内容
        /// </summary>
        public List<string> body { set; get; }
        /// <summary>
        /// 可点击的按钮
        /// </summary>
        public List<ToastButton> btns { set; get; }
        /// <summary>
        /// 执行行为
        /// </summary>
        public string action { set; get; }
        /// <summary>
        /// 产品编码
        /// </summary>
        public string code { set; get; }

        /// <summary>
        /// Record id linking this toast back to its stored source.
        /// </summary>
        public string dataBaseId { set; get; }

        /// <summary>
        /// 消息来源,云控、笔电等
        /// </summary>
        public string messageSourceType { set; get; }
    }

    /// <summary>
    /// Shared button shape used by both ExtendedWarrantyData and ToastMessageInfo.
    /// </summary>
    public class ToastButton
    {
        /// <summary>
        /// 按钮执行行为
        /// </summary>
        public string action { set; get; }
        /// <summary>
        /// 处理行为获取
        /// </summary>
        public string code { set; get; }
        /// <summary>
        /// 按钮文本
        /// </summary>
        public string text { set; get; }
    }

    /// <summary>
    /// Outcome of a toast interaction, held as two strings.
    /// </summary>
    public class MessageResultDto
    {
        public string CompletionReason { set; get; }
        public string ResultArguments { set; get; }

    }
}
