/*
 * A WebClient that applies a configurable timeout to each request and can turn GET requests into
 * HEAD requests. GetMimeType uses the HEAD mode to read a URL's content type without downloading
 * the body.
 */
using System;
using System.Net;

namespace SimpleSetup
{
    public class WebClientEx : WebClient
    {
        public bool HeadOnly
        {
            get;
            set;
        }

        public int Timeout { get; set; }

        /// <summary>
        /// The default timeout is 30000 milliseconds.
        /// </summary>
        public WebClientEx()
            : this(30000) { }//30 seconds default timeout

        public WebClientEx(int timeout)
        {

            this.Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = this.Timeout;
            }

            // Only GET is switched to HEAD, so uploads and other methods are unaffected.
            if (this.HeadOnly &&
                request.Method == "GET")
            {
                request.Method = "HEAD";
            }


            return request;
        }

        /// <summary>
        /// Returns the Content-Type header, or an empty string on any failure. HeadOnly is reset
        /// afterward either way.
        /// </summary>
        public string GetMimeType(string URL)
        {
            string toReturn = "";
            this.HeadOnly = true;
            try
            {
                this.DownloadData(URL);
                toReturn = this.ResponseHeaders["content-type"];

            }
            catch
            {
            }
            this.HeadOnly = false;
            return toReturn;
        }
    }
}
