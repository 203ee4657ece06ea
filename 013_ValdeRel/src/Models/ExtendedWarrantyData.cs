/*
 * Holds one pushed message record: its identity, display text, buttons, validity window,
 * processing status and several action and code fields.
 */
using System.Collections.Generic;

namespace ValdeRel.Models
{
    public class ExtendedWarrantyData
    {
        /// <summary>
        /// 消息ID
        /// </summary>
        public string id { set; get; }
        /// <summary>
        /// sn
        /// </summary>
        public string sn { set; get; }
        /// <summary>
        /// 1代表toast，2代表banner
        /// </summary>
        public int messageType { set; get; }
        public string title { set; get; }
        public string context { set; get; }
        public string article { set; get; }

        /// <summary>
        /// toast图片路径
        /// </summary>
        public string picturePath { set; get; }
        /// <summary>
        /// Reuses ToastButton, so each button carries action, code and text.
        /// </summary>
        public List<ToastButton> btns { set; get; }
        public string icon { set; get; }
        public string signName { set; get; }
        /// <summary>
        /// effectTime and invalidTime are plain longs; this class fixes no unit or epoch, so check
        /// the sender before comparing them with a clock.
        /// </summary>
        public long effectTime { set; get; }
        public long invalidTime { set; get; }
        /// <summary>
        /// 版本号
        /// </summary>
        public string version { set; get; }
        /// <summary>
        /// 0未处理、1已处理
        /// </summary>
        public int status { set; get; }
        /// <summary>
        /// createTime and updateTime are likewise unitless longs.
        /// </summary>
        public long createTime { set; get; }
        public long updateTime { set; get; }
        /// <summary>
        /// msgId is a separate field from id; nothing here links the two.
        /// </summary>
        public string msgId { set; get; }
        public string action { set; get; }
        public string code { set; get; }
        public string enterpriseId { set; get; }
        public string businessType { set; get; }
        public string wxCodeUrl { set; get; }
        public string qrCodeKey { set; get; }
    }

}
