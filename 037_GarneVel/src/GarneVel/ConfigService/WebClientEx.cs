/*
 * WebClient whose requests time out after 60 seconds and ask the server for a byte range starting
 * at a given offset.
 */
using System;
using System.Net;

namespace GarneVel.ConfigService
{
    public class WebClientEx : WebClient
    {
        private readonly long _from;
        public WebClientEx(long from=0)
        {
            _from = from;
        }
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.ReadWriteTimeout = 60 * 1000; //Timeout
            request.Timeout = 60 * 1000; //Timeout
            // Sends a Range of bytes from _from to the end; with the default 0 that covers the
            // whole body.
            request.AddRange("bytes",_from);
            return request;
        }
    }
}
