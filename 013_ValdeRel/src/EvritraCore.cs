using Evritra.VantageService.Utilities;
using System;

namespace ValdeRel
{
    /// <summary>
    /// Managed login options. String fields are .NET strings here, while LoginOptions_SDK holds the
    /// same fields as pointers.
    /// </summary>
    public struct LoginOptions
    {
        // Portal  1: 展示第三方平台登录入口; 0: 展示数字ID登录入口; 2: 展示UAD登录
        public int Portal;
        // 自定义头像的完整路径
        public string CustomPhotoFullPath;
        // 自定义子标题文字（一句话描述）
        public string LoginTxt;
        // 自定义域头像url,仅在Portal=0时生效
        public string RealmImg;
        // 主色调，RGB(34,168,245), 十六进制(如Jedi大陆色调:22a8f5)
        public string MainColor;
        // 是否显示腾讯登录方式： “0/1”
        public string Hideqq;
        // 是否显示微博登录方式： ‘0/1’
        public string Hidesina;
        // UserType -UserType: 自定义用户类型, 以自定义用户的命名为准
        public string UserType;
        // UAD商业协议标题
        public string UAgreementTxt;
        // UAD商业协议URL
        public string UAgreementUrl;
        // 倒计时时间
        public int countdown;
        // 倒计时时间到时，gwp.exe执行的动作： 0：不作动作，关闭gwp.exe,默认值，建议设置为0，如果有超时时间的特殊需求请设置为1；1：自动进入游客模式；2：利用gmp传消息通知com口，让com口动作（COM口提示用户进入游客模式）
        public int countdown_default_action;
        // 小助手传入当前语言，1033: en-us;2052: zh-cn
        public int lang;
        // 预留参数1
        public IntPtr preserve1;
        // 预留参数2
        public IntPtr preserve2;
        // 预留参数3
        public IntPtr preserve3;
        // 结构体版本号
        public Int32 version;
    }

    /// <summary>
    /// Native layout passed to the SDK. The field order and types must stay in step with
    /// LoginOptions, and each IntPtr must point to memory that stays valid for as long as the call
    /// uses it.
    /// </summary>
    public struct LoginOptions_SDK
    {
        // Portal  1: 展示第三方平台登录入口; 0: 展示数字ID登录入口; 2: 展示UAD登录
        public int Portal;
        // 自定义头像的完整路径
        public IntPtr CustomPhotoFullPath;
        // 自定义子标题文字（一句话描述）
        public IntPtr LoginTxt;
        // 自定义域头像url,仅在Portal=0时生效
        public IntPtr RealmImg;
        // 主色调，RGB(34,168,245), 十六进制(如Jedi大陆色调:22a8f5)
        public IntPtr MainColor;
        // 是否显示腾讯登录方式： “0/1”
        public IntPtr Hideqq;
        // 是否显示微博登录方式： ‘0/1’
        public IntPtr Hidesina;
        // UserType -UserType: 自定义用户类型, 以自定义用户的命名为准
        public IntPtr UserType;
        // UAD商业协议标题
        public IntPtr UAgreementTxt;
        // UAD商业协议URL
        public IntPtr UAgreementUrl;
        // 倒计时时间
        public int countdown;
        // 倒计时时间到时，gwp.exe执行的动作： 0：不作动作，关闭gwp.exe,默认值，建议设置为0，如果有超时时间的特殊需求请设置为1；1：自动进入游客模式；2：利用gmp传消息通知com口，让com口动作（COM口提示用户进入游客模式）
        public int countdown_default_action;
        // 小助手传入当前语言，1033: en-us;2052: zh-cn
        public int lang;
        // 预留参数1
        public IntPtr preserve1;
        // 预留参数2
        public IntPtr preserve2;
        // 预留参数3
        public IntPtr preserve3;
        // 结构体版本号
        public Int32 version;
    }

    /// <summary>
    /// Valid is 0; the values after it count up from 1.
    /// </summary>
    public enum Lid_Error
    {
        Valid = 0,
        Invalid_Did,
        Invalid_Uad,
        Invalid_Token,
        UnInitialize,     //没有初始化
        Unknow_error     //未知错误
    }
}
