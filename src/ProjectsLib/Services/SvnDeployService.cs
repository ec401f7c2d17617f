/*
 * Client for an HTTP service at "<root>/Service.svn" on a deployed site, which reports on and
 * updates that site's SVN working copy. Each call sends a query such as "?info" or "?update" and
 * deserializes the JSON reply into SvnResult. Calls that need authentication log in once, using an
 * encrypted value built from the date in the service's info reply. They then send the returned
 * token in the x-auth-token header.
 */
using Elvavex.Helpers;
using LibGit2Sharp;
using ProjectsLib.Models;
using Newtonsoft.Json;
using SharpSvn;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlTypes;
using System.Linq;
using System.Net;
using System.Text;

namespace ProjectsLib.Services
{
    public class SvnDeployService
    {
        private string rootUrl;
        private JsonSerializerSettings jsonSettings;
        private const string authHeaderToken = "x-auth-token";
        private const string securityString = "<security-string>";
        private string authToken = null;

        public SvnDeployService(string rootUrl)
        {
            // A trailing slash is trimmed first, so a root with or without one yields exactly one
            // slash before Service.svn.
            this.rootUrl = rootUrl.TrimEnd('/') + "/Service.svn";
            this.jsonSettings = new JsonSerializerSettings();
            // JSON properties with no matching member are ignored rather than failing
            // deserialization.
            this.jsonSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
        }

        /// <summary>
        /// Login depends on the info call: the ticks of its reported Date go into the string passed
        /// to SecurityHelper.Encrypt. The login request itself is sent without a token.
        /// </summary>
        private void doLogin()
        {
            var info = this.GetServiceInfo();
            var securityString = SecurityHelper.Encrypt(
                $"CLIENT_SvnDeployService_{info.Date.Ticks}",
                o => o.UseGlobalLibKeys());
            var result = this.recieveJSON<SvnResult<string>>(this.rootUrl + "/?login&loginHash=" + System.Web.HttpUtility.UrlEncode(securityString), false);
            // The token is kept for the lifetime of this instance; only doLogin sets it.
            this.authToken = result.Data;
        }

        /// <summary>
        /// A non-empty post body turns the request into a POST, and otherwise the default GET is
        /// used. With returnStatusOnly the body is not read, and the status name is returned
        /// instead.
        /// </summary>
        private string recieveUrl(string url, string post, bool returnStatusOnly, out HttpStatusCode statuscode, Encoding streamEncoding, Dictionary<string, string> headers)
        {
            var httpRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            httpRequest.ContentType = "text/html; charset=utf-8";
            if (headers != null)
            {
                foreach (var header in headers)
                    httpRequest.Headers[header.Key] = header.Value;
            }
            if (!string.IsNullOrEmpty(post))
            {
                httpRequest.Method = "POST";
                httpRequest.ContentLength = post.Length;
                using (var stOut = new System.IO.StreamWriter(httpRequest.GetRequestStream()))
                {
                    stOut.Write(post);
                }
            }
            // GetResponse throws WebException for error statuses, so only successful replies get
            // past this line.
            var response = (HttpWebResponse)httpRequest.GetResponse();
            statuscode = response.StatusCode;
            if (!returnStatusOnly)
            {
                if (streamEncoding != null)
                {
                    using (var sr = new System.IO.StreamReader(response.GetResponseStream(), streamEncoding))
                    {
                        return sr.ReadToEnd();
                    }
                }
                else
                {
                    using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            else
                return response.StatusCode.ToString();
        }

        private T recieveJSON<T>(string url, bool login = false, string post = null)
        {
            var headers = new Dictionary<string, string>();
            if (login)
            {
                // Login happens lazily on the first authenticated call, and the token is reused
                // after that.
                if (string.IsNullOrEmpty(this.authToken))
                    this.doLogin();
                headers.Add(authHeaderToken, this.authToken);
            }
            HttpStatusCode statuscode;

            var str = this.recieveUrl(url, post, false, out statuscode, null, headers);
            return JsonConvert.DeserializeObject<T>(str, this.jsonSettings);
        }

        public SvnObjectResult GetServiceInfo()
        {
            return this.recieveJSON<SvnObjectResult>(this.rootUrl + "/?info");
        }

        public SharpSvn.SvnStatusEventArgs GetStatus()
        {
            // The status reply is read as a list, and only its first entry is returned, or null
            // when the list is empty.
            return this.recieveJSON<Collection<SvnStatusEventArgs>>(this.rootUrl + "/?status").FirstOrDefault();
        }

        public SvnObjectResult Update()
        {
            return this.recieveJSON<SvnObjectResult>(this.rootUrl + "/?update", true);
        }

        public SvnObjectResult Checkout()
        {
            return this.recieveJSON<SvnObjectResult>(this.rootUrl + "/?checkout", true);
        }
    }

    public class SvnObjectResult : SvnResult<object> { }

    public class SvnResult<T>
    {
        public bool SvnWorkingCopy { get; set; }
        public string SvnUrl { get; set; }
        public string Version { get; set; }
        public string RootPath { get; set; }
        public long Revision { get; set; }
        public string Error { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// Revision starts at -1, so a reply without a revision reads as no update, which
        /// SvnHostingUpdate treats as failure.
        /// </summary>
        public SvnResult()
        {
            this.Revision = -1;
            SvnWorkingCopy = false;
        }
    }

    public class SvnUpdateData
    {
        public List<SvnConflictData> Conflicts { get; set; }
        public List<object> Notify { get; set; }
    }
}
