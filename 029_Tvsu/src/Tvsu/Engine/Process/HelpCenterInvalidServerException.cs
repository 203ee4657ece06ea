using System;

namespace Tvsu.Engine.Process
{
    /// <summary>The configured update server is not one the engine accepts.</summary>
    public class HelpCenterInvalidServerException : Exception
    {
        public HelpCenterInvalidServerException() : base("The update server is not valid.")
        {
        }
    }
}
