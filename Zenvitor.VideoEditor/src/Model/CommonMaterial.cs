/*
 * Static helpers that fetch material catalogue data as JSON text: tag lists, materials by tag or
 * by type, storage details for a resource, and the signed-in user's cloud materials. The EasyHttp
 * readers turn any request exception into an empty string. GetMaterialJasonByType1, GetOssData and
 * HttpClientGet use HttpWebRequest, parse the body as a Response envelope and return only its Data
 * part, logging through AnotarLogger when the status does not match. The query-string methods
 * append NowTimeStamp as _t, and the cloud helpers read the token from the Passport in
 * ViewModelLocator.
 */
using System.Collections.Generic;
using System.Windows;
using Zenvitor.CommUtilities;

using System.IO;
using System.Net;
using System;
using Reactive.Bindings;
using System.Threading.Tasks;

using Zenvitor.VideoEditor.Helper;
using Zenvitor.CommUtilities.Native;
using Zenvitor.VideoEditor.Globals;
using Newtonsoft.Json;
using Zenvitor.CommUtilities.Services.RecCloud.Models;
using Zenvitor.CommUtilities.Services.RecCloud.Services;
using System.Reactive.Concurrency;
using ReactiveUI;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Model
{
    public class CommonMaterial
    {

		/// <summary>
		/// Shared logger for the status-check failures in the HttpWebRequest readers.
		/// </summary>
		private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Model.CommonMaterial");

        #region URL参数

        /// <summary>
        /// Base addresses; each method appends its parameters directly, so a base ending in '?' is
        /// followed by a bare name, and the one that already carries a parameter is followed by
        /// '&amp;'.
        /// </summary>
        public static string AllLableUrl = "http://assets-api.example/api/tags?";
        public static string AllMaterialBylabelUrl = "http://assets-api.example/api/resources?_cli_os=ios";
        public static string AllMaterialByTypelUrl = "http://assets-api.example/api/resources?";
        public static string AllMusicLableUrl= "http://assets-api.example/api/tags?cate_unique_id=cloud.effectType.audio";
        public static string AllOssDataUrl = "http://assets-api.example/api/resource/oss?";

        #endregion

        #region 获取标签数据
        /// <summary>
        /// Requests the tags of one category; cache_key is always sent as an If-None-Match query
        /// parameter, empty when not given, and any request exception yields an empty string rather
        /// than a throw.
        /// </summary>
        public static string GetLabelJson(string cate_unique_id, string cache_key = "")
        {
            EasyHttp.HttpResult response = EasyHttp.Get(string.Format("{0}cate_unique_id={1}{2}&_t={3}"
                , AllLableUrl, cate_unique_id, "&If-None-Match=" + cache_key, NowTimeStamp().ToString()));
            if (response.Exception != null)
            {               
                return string.Empty;
            }
            return response.Html;
        }
        #endregion

        #region 按标签获取素材数据

        public static string GetMaterialJasonByLabel(string language,string tag_id = "", string per_page = "", string page = "")        
        {
            // The language is reduced to two choices: the code from Lang.GetLangCode is kept when
            // it is ZH in any letter case, otherwise en is sent, so a code such as ja becomes en.
            string languageStr = Lang.GetLangCode(language);
            languageStr = languageStr.ToUpper() == "ZH" ? languageStr : "en";
            // Empty optional arguments are left out of the query entirely; for example tag_id 5,
            // per_page empty and page 2 add &tag_id=5&page=2.
            string tagStr = tag_id != "" ? "&tag_id="+tag_id : "";
            string perPageStr= per_page != "" ? "&per_page="+per_page : "";
            string pageStr = page != "" ? "&page="+ page : "";
            EasyHttp.HttpResult response = EasyHttp.Get(string.Format("{0}&language={1}{2}{3}{4}&_t={5}"
                , AllMaterialBylabelUrl, languageStr,tagStr, perPageStr, pageStr, NowTimeStamp().ToString()));

            if (response.Exception != null)
            {
                return string.Empty;
            }
            return response.Html;
        }
        #endregion


        #region 按类型获取素材数据

        public static string GetMaterialJasonByType(string type, string language="")
        {
            // An empty language falls back to the application language in CommNative.CommAppInfo
            // before the same ZH-or-en reduction; the query always asks for 500 per page and sends
            // no page number.
            string languageStr = language != "" ? Lang.GetLangCode(language) : Lang.GetLangCode(CommNative.CommAppInfo.Language);
            languageStr = languageStr.ToUpper()=="ZH" ?languageStr : "en";
            EasyHttp.HttpResult response = EasyHttp.Get(string.Format("{0}cate_unique_id={1}&language={2}&per_page=500&_t={3}"
                , AllMaterialByTypelUrl, type,languageStr, NowTimeStamp().ToString()));

            if (response.Exception != null)
            {
                return string.Empty;
            }
            return response.Html;
        }

        /// <summary>
        /// Same query as GetMaterialJasonByType, but sent through HttpWebRequest, and the result is
        /// only the Data part of the Response envelope when its Status is 1; any exception inside
        /// the try returns an empty string.
        /// </summary>
        public static string GetMaterialJasonByType1(string type, string language = "")
        {
            try
            {
                string repsonseJosnStr = string.Empty;
                // The language comes from the argument, else ConfigFiles.Language, else the
                // Main/Language config entry, else English; only ChineseSimplified maps to ZH,
                // every other value to en.
                string languageStr = language != "" ? language
                : !string.IsNullOrEmpty(ConfigFiles.Language) ? ConfigFiles.Language :ConfigFiles.Config?["Main"]?["Language"] ?? "English"
                                                                  ;
                languageStr = languageStr == "ChineseSimplified" ? "ZH" : "en";
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(
                 string.Format("{0}cate_unique_id={1}&language={2}&per_page=500&_t={3}"
                , AllMaterialByTypelUrl, type, languageStr, NowTimeStamp().ToString()));
                // When IsNotDefaultProxy is set, the request is sent with no proxy at all instead
                // of the system default.
                if (ConfigFiles.IsNotDefaultProxy)
                {
                    webRequest.Proxy = null;
                }
                webRequest.Method = "GET";
                webRequest.Accept = "application/json";
                HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
                Stream responseStream = webResponse.GetResponseStream();
                using (StreamReader responseReader = new StreamReader(responseStream))
                {
                    string contentType = webResponse.Headers["Content-Type"];

                    // The whole body is parsed at once; a body that fails the Status check leaves
                    // the result empty and is only logged.
                    Response responseToken = responseReader.ReadToEnd().JsonFromString<Response>();
                    if (responseToken != null && responseToken.Status == 1)
                    {
                        repsonseJosnStr = responseToken.Data.ToString();
                    }
                    else
                    {
                        string msg = "Get token failed!";
                        AnotarLogger.Error(msg);
                    }

                }
                responseStream.Close();
                return repsonseJosnStr;
            }
            catch 
            {
                return "";
            }

            
        }
        #endregion


        #region 获取素材的oss数据

        /// <summary>
        /// Looks up storage details for one resource id, sent as a one-element JSON array with
        /// URL-encoded quotes, e.g. id 42 becomes id_list=[%2242%22]. There is no catch here, so
        /// network and parse exceptions reach the caller.
        /// </summary>
        public static string GetOssData(string resource_id)
        {
            string repsonseJosnStr = string.Empty;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(
                string.Format("{0}id_list=[%22{1}%22]&_t={2}"
                , AllOssDataUrl, resource_id, NowTimeStamp().ToString()));
            if (ConfigFiles.IsNotDefaultProxy)
            {
                webRequest.Proxy = null;
            }
            webRequest.Method = "GET";
            webRequest.Accept = "application/json";
            HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
            Stream responseStream = webResponse.GetResponseStream();
            using (StreamReader responseReader = new StreamReader(responseStream))
            {
                string contentType = webResponse.Headers["Content-Type"];

                Response responseToken = responseReader.ReadToEnd().JsonFromString<Response>();
                if (responseToken != null && responseToken.Status == 1)
                {
                    repsonseJosnStr = responseToken.Data.ToString();
                }
                else
                {
                    string msg = "Get token failed!";                    
                    AnotarLogger.Error(msg);
                }
                
            }
            responseStream.Close();
            return repsonseJosnStr;            
        }
        #endregion



        #region 获取时间戳

        /// <summary>
        /// Seconds since the Unix epoch converted to local time, truncated to whole seconds; as the
        /// _t value, two requests within the same second carry the same number.
        /// </summary>
        public static long NowTimeStamp()
        {
            TimeSpan ts = DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (long)ts.TotalSeconds;
        }
        #endregion


        #region Recloud        
        /// <summary>
        /// Fetches one page of the user's cloud materials with the Passport token and maps each
        /// MaterialInfo into a CloudItem; a null result or null item list gives an empty list with
        /// TotalCount 0. With ConfigureAwait(false) the mapping may continue off the UI thread.
        /// </summary>
        public static async Task<CloudData> GetCloudMaterialJasonByType(int perPage, int page)
        {
            List<CloudItem> cloudItems = new List<CloudItem> { };
            int totalCount = 0;
            string accessToken = ViewModel.ViewModelLocator.Instance.Passport.ApiToken;
            var userId = ViewModel.ViewModelLocator.Instance.Passport.UserId;
            MaterialData json = await RecCloudMaterialService.GetCloudMaterialInfo(accessToken, perPage, page).ConfigureAwait(false);          
            if (json != null && json.Items != null)
            {
                foreach (MaterialInfo item in json.Items)
                {
                    CloudItem cloudItem = new CloudItem();
                    cloudItem.Uniqid = item.uniqid;                                        
                    cloudItem.Resource_id = item.resource_id;                                    
                    cloudItem.Type = item.type;                    
                    // Filename and title pass through GetValidName, so both must be non-null.
                    cloudItem.Filename = GetValidName(item.filename);                    
                    cloudItem.Size = item.size;
                    cloudItem.Title = GetValidName(item.title);
                    cloudItem.Cover_url = item.cover_url;
                    cloudItem.Resource_id = item.resource_id;
                    // The duration is divided by 1000 and truncated, so 12345 becomes 12; a
                    // missing additional block gives 0.
                    cloudItem.Additional = new CloudAdditional() {
                        Duration = (long)((item.additional?.duration ?? 0) / 1000d)
                    };
                                              
                    cloudItems.Add(cloudItem);
                }
                totalCount = json.total_count;
            }
            return new CloudData { CloudItems = cloudItems, TotalCount = totalCount };
        }

        /// <summary>
        /// Replaces every character reported by Path.GetInvalidFileNameChars with an underscore,
        /// e.g. a:b?.mp4 becomes a_b_.mp4 on Windows.
        /// </summary>
        public static string GetValidName(string fileName)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }

        public static string GetCloudMaterial(string uniqid)
        {
            // Blocks the calling thread on the asynchronous download-URL lookup through Result.
            return RecCloudMaterialService.GetCloudMaterialDownloadUrl(ViewModel.ViewModelLocator.Instance.Passport.ApiToken, uniqid).Result;
        }     
               

        public static string GetCloudMaterialJasonByType2(int perPage, int page,string typeId="")
        {
            string baseUrl = "http://dev-api.example/app/reccloud/v2";

            // typeId becomes a path segment after materials/, while page and per_page go in the
            // query; an empty typeId leaves the path ending in the slash.
            string url = string.Format("{0}/bee-cut/materials/{3}?page={1}&per_page={2}",baseUrl,page,perPage,typeId);
            string accessToken = "YOUR_API_TOKEN";
            accessToken = ViewModel.ViewModelLocator.Instance.Passport.ApiToken;
            return HttpClientGet(url,accessToken);
        }

        public static string GetCloudMaterial2(string resourceId)
        {
            string baseUrl = "http://dev-api.example/app/reccloud/v2";
            // The download path is built from resourceId and sent through HttpClientGet.
            string url = baseUrl + "/bee-cut/materials/download/" + resourceId;
            string accessToken = "YOUR_API_TOKEN";
            return HttpClientGet(url,accessToken);
        }




        /// <summary>
        /// Sends a GET with a Bearer Authorization header and returns the Data part of the Response
        /// envelope when its Status is 200, where the readers above expect 1; every failure, thrown
        /// or by status, ends as an empty string.
        /// </summary>
        public static string HttpClientGet (string url,string token)
        {
            try
            {
                string repsonseJosnStr = string.Empty;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                if (ConfigFiles.IsNotDefaultProxy)
                {
                    webRequest.Proxy = null;
                }
                webRequest.Method = "GET";
                webRequest.Accept = "application/json";
                webRequest.Headers.Add("Authorization", "Bearer " + token);
                HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
                Stream responseStream = webResponse.GetResponseStream();
                using (StreamReader responseReader = new StreamReader(responseStream))
                {
                    string contentType = webResponse.Headers["Content-Type"];

                    Response responseToken = responseReader.ReadToEnd().JsonFromString<Response>();
                    if (responseToken != null && responseToken.Status == 200)
                    {
                        repsonseJosnStr = responseToken.Data.ToString();
                    }
                    else
                    {
                        string msg = "Get token failed!";
                        AnotarLogger.Error(msg);
                    }

                }
                responseStream.Close();
                return repsonseJosnStr;
            }
            catch
            {
                return "";
            }

            
        }
        #endregion
    }

    
}
