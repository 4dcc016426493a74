using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FT.GenericBL
{
    /// <summary>JSON calls to the web services.</summary>
    public static class RestClientHelper
    {
        /// <summary>
        /// POSTs objBody as JSON (UTF-8) to strURL and returns the reply deserialized to T. On an
        /// HTTP error the error is logged and the error body, if any, is still deserialized.
        /// Any other failure is logged and gives default(T). bFlag and objExtra are not used
        /// (callers pass false and null).
        /// </summary>
        public static T Post<T>(string strURL, JObject objBody, bool bFlag, object objExtra)
        {
            string strData = objBody == null ? "" : objBody.ToString(Formatting.None);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURL);
                request.Method = "POST";
                request.ContentType = "application/json";
                byte[] baData = Encoding.UTF8.GetBytes(strData);
                request.ContentLength = baData.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(baData, 0, baData.Length);
                }
                using (WebResponse response = request.GetResponse())
                {
                    return JsonConvert.DeserializeObject<T>(ReadBody(response));
                }
            }
            catch (WebException ex)
            {
                ErrorLog.WriteLog("RestClientHelper", String.Format("Post WebException at {0}. Post Data: {1}", strURL, strData),
                    GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                if (ex.Response != null)
                {
                    try
                    {
                        using (WebResponse response = ex.Response)
                        {
                            return JsonConvert.DeserializeObject<T>(ReadBody(response));
                        }
                    }
                    catch (Exception exBody)
                    {
                        ErrorLog.WriteLog("RestClientHelper", "Post", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, exBody);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RestClientHelper", String.Format("Post Exception at {0}. Post Data: {1}", strURL, strData),
                    GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
            return default(T);
        }

        private static string ReadBody(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
