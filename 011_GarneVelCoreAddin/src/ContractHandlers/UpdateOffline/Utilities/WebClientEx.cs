/*
 * A WebClient whose every HTTP request asks for a byte range that starts at the offset given to
 * the constructor, so downloads can resume.
 */
using System;
using System.Net;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class WebClientEx : WebClient
    {
        private readonly long _offset;

        public WebClientEx(long offset=0)
        {
            _offset = offset;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            // An offset of 0 still sends bytes=0-, which asks for the whole body.
            if (request != null) request.AddRange("bytes",_offset);
            return request;
        }
    }
}
