using NorriTo.Common;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace NorriTo.Utils
{
    public class HttpUtil
    {
        /// <summary>
        /// Read once, when the class is first used; later changes to the configuration are not
        /// picked up.
        /// </summary>
        static string Server_address= ConfigurationManager.AppSettings["ServerAddress"];

        public static  string HttpPost(string url, string body)
        {
            string responsetxt = "";
            try
            {
                string urlHead = "http://" + Server_address + "/api/";
                HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(urlHead + url);
                request.Method = "Post";
                request.Accept = "text/html, application/xhtml+xml, */*";
                request.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                request.Headers.Add("X-Token", InitCommonVars.token);
                request.Headers.Add("client", "terminal");
                // StreamWriter writes the body as UTF-8 to match the declared charset; nothing is
                // URL-encoded here, so callers must send a ready form string.
                using (StreamWriter dataStream = new StreamWriter(request.GetRequestStream()))
                {
                    dataStream.Write(body);
                    dataStream.Close();
                }

                System.Net.HttpWebResponse response;

                response = (System.Net.HttpWebResponse)request.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    responsetxt = sr.ReadToEnd();
                }
                response.Close();
            }
            catch (Exception ex)
            {
                (ex as WebException)?.Response?.Close();
                // The error response, when there is one, was closed just above so its connection
                // is released before the empty result is returned.
                return "";
            }

            return responsetxt;
        }

        public static string HttpGet(string url)
        {
            string responsetxt = "";
            try
            {
                // No api segment here, unlike HttpPost, so url is relative to the server root.
                string urlHead = "http://" + Server_address + "/";
                HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(urlHead + url);
                request.Method = "Get";
                request.Accept = "text/html, application/xhtml+xml, */*";
                // A content type is set even though a GET sends no body.
                request.ContentType = "application/json;charset=utf-8";
                request.Headers.Add("X-Token", InitCommonVars.token);
                request.Headers.Add("client", "terminal");

                System.Net.HttpWebResponse response;

                response = (System.Net.HttpWebResponse)request.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    responsetxt = sr.ReadToEnd();
                }
                response.Close();
            }
            catch (Exception ex)
            {
                (ex as WebException)?.Response?.Close();
                return "";
            }

            return responsetxt;
        }

    }
}
