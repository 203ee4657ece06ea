using System.Configuration;

namespace ObnoRo.Config
{
    /// <summary>
    /// The root URL of the widget's web UI, from the setting RouteRoot in ObnoRo.exe.config; the request
    /// interceptor serves that host from the local UI packages.
    /// </summary>
    public static class ConfigAgent
    {
        public static string RouteRoot => ConfigurationManager.AppSettings["RouteRoot"];
    }
}
