/*
 * Describes a named configuration source by remote URL and local path, and groups EnvBaseConfig
 * entries with untyped ObjectData under one name.
 */
using System;
using System.Collections.Generic;

namespace ValdeRel.Models
{
    public class EnvConfigDto
    {
        public string ConfigName { set; get; }
        public string RemoteConfigUrl { set; get; }
        public string LocalConfigPath { set; get; }
    }

    /// <summary>
    /// 记录所有配置
    /// </summary>
    public class EnvConfigItem
    {
        /// <summary>
        /// 配置名
        /// </summary>
        public string Name { set; get; }

        /// <summary>
        /// 配置列表
        /// </summary>
        public List<EnvBaseConfig<Object>> ConfigList { set; get; }

    }


}
