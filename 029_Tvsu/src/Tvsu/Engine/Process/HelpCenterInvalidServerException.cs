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

    /// <summary>The update server can't be asked (a machine not of the maker, or no network).</summary>
    public class HelpCenterServiceDisableException : Exception
    {
        public HelpCenterServiceDisableException(string message) : base(message)
        {
        }
    }

    /// <summary>The package server's address is not a URL.</summary>
    public class PackageContentServerProtocolException : Exception
    {
        public PackageContentServerProtocolException() : base("The package server is not valid.")
        {
        }
    }
}
