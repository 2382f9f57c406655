using System;
using System.Net;

namespace Telnevex
{
    /// <summary>
    /// A WebClient whose requests give up after the given number of milliseconds.
    /// </summary>
    public class WebDownload : WebClient
    {
        public int Timeout { get; set; }

        public WebDownload(int timeout)
        {
            Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
                request.Timeout = Timeout;
            return request;
        }
    }
}
