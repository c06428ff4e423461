/*
 * Wraps one shared HttpClient in static methods that send POST or GET requests and hand back the
 * reply body. Every method reaches the network through the lazily created HttpClient property, so
 * all calls share one instance and its ten-second timeout. Most methods log failures at Error
 * level and return null, so callers must test for null. A POST that gets any status other than 200
 * OK is also logged and returns null. HttpClientPostAsync2 and the token overload of
 * HttpClientGetAsync instead rethrow wrapped exceptions, and the synchronous variants block on the
 * task's Result.
 */
using log4net;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Zenvitor.VideoEditor.Helper
{
	//
	// 摘要:
	//     Helper class for the httpClient
	public class HttpClientHelper
	{
		/// <summary>
		/// Backing field for the HttpClient property; null until that property is first read, then
		/// reused by every request.
		/// </summary>
		private static HttpClient httpClient;

		/// <summary>
		/// Ten seconds, built from the hours, minutes and seconds constructor. It is copied onto
		/// the client once, when the client is created.
		/// </summary>
		public static readonly TimeSpan TimeOut = new TimeSpan(0, 0, 10);

		/// <summary>
		/// Logger named after the class's full name. Every failure path in the null-returning
		/// methods writes to it.
		/// </summary>
		private static ILog AnotarLogger = LogManager.GetLogger(typeof(HttpClientHelper).FullName);

		//
		// 摘要:
		//     Gets the default httpClient.
		public static HttpClient HttpClient
		{
			get
			{
				// Creates the client on first read. Later reads return the same instance, so the
				// timeout and connections are shared across all helpers.
				if (httpClient == null)
				{
					httpClient = new HttpClient();
					// HttpClient refuses Timeout changes after its first request, so the timeout
					// has to be set here, before the instance is handed out.
					httpClient.Timeout = TimeOut;
				}

				return httpClient;
			}
		}

		//
		// 摘要:
		//     Post a async request to the provided url with the specific content.
		//
		// 参数:
		//   url:
		//     the request url.
		//
		//   content:
		//     the json request content.
		//
		// 返回结果:
		//     result json string on success,null if failed.
		public static async Task<string> HttpClientPostAsync(string url, string content, bool isDefult = true)
		{
			try
			{
				// StringContent starts as text/plain with a utf-8 charset. Assigning a new header
				// value sends plain application/json with no charset parameter.
				HttpContent httpContent = new StringContent(content);
				httpContent.Headers.ContentType =
					new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

				HttpResponseMessage httpResponseMessage = await HttpClient.PostAsync(url, httpContent);
				// Only 200 counts as success; a 201 or 204 reply takes the error branch and yields
				// null.
				if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Content.ReadAsStringAsync().Result;
				}
				else
				{
					// For a 404 with body "x", the logged text is "StatusCode: NotFound ,Result
					// :x", because the enum's ToString gives its name.
					string msg = "StatusCode: " + httpResponseMessage.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				// Timeouts, connection failures and bad URLs all land here. The full exception
				// text is logged and null returned, so the caller sees the same null as for a
				// non-200 reply.
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}

		/// <summary>
		/// Same request as HttpClientPostAsync with a JSON string, but a 200 reply is returned as a
		/// stream of the body for the caller to read and dispose.
		/// </summary>
		public static async Task<Stream> HttpClientPostReadStreamAsync(string url, string content,
	  bool isDefult = true)
		{
			try
			{
				HttpContent httpContent = new StringContent(content);
				httpContent.Headers.ContentType =
					new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

				HttpResponseMessage httpResponseMessage = await HttpClient.PostAsync(url, httpContent);
				if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Content.ReadAsStreamAsync().Result;
				}
				else
				{
					// Even though success returns a stream, an error body is read fully as a
					// string so it can go into the log.
					string msg = "StatusCode: " + httpResponseMessage.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}


		/// <summary>
		/// Returns a Stream or a string depending on the response content object, or null on
		/// failure, so callers must check the runtime type of the result.
		/// </summary>
		public static async Task<Object> HttpClientPostNormalAsync(string url, string content,
		bool isDefult = true)
		{
			try
			{
				HttpContent httpContent = new StringContent(content);
				httpContent.Headers.ContentType =
					new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

				HttpResponseMessage httpResponseMessage = await HttpClient.PostAsync(url, httpContent);
				if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
				{
					// The choice is made on the runtime class of the response content, not on any
					// header.
					if (httpResponseMessage.Content is StreamContent)
					{
						return httpResponseMessage.Content.ReadAsStreamAsync().Result;
					}
					else
					{
						return httpResponseMessage.Content.ReadAsStringAsync().Result;
					}
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}

		/// <summary>
		/// The form content is sent as given, with the Content-Type that FormUrlEncodedContent
		/// itself sets.
		/// </summary>
		public static async Task<string> HttpClientPostAsync(string url, FormUrlEncodedContent content)
		{
			try
			{
				HttpResponseMessage httpResponseMessage = await HttpClient.PostAsync(url, content);
				if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Content.ReadAsStringAsync().Result;
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}

		public static string HttpClientPost(string url, FormUrlEncodedContent content)
		{
			try
			{
				// Blocking variant. Reading Result waits for the request, and any failure comes
				// out wrapped in an AggregateException that the catch below logs.
				var httpResponseMessage = HttpClient.PostAsync(url, content);
				if (httpResponseMessage.Result.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Result.Content.ReadAsStringAsync().Result;
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.Result.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Result.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}


		/// <summary>
		/// 通过MultipartFormDataContent上传
		/// </summary>
		public static async Task<string> HttpClientPostAsync(string url, MultipartFormDataContent content)
		{
			try
			{
				// Setting MediaType replaces only the media type and keeps the boundary parameter
				// that MultipartFormDataContent placed on the header.
				content.Headers.ContentType.MediaType = "multipart/form-data";
				HttpResponseMessage httpResponseMessage = await HttpClient.PostAsync(url, content);
				if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Content.ReadAsStringAsync().Result;
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}


		/// <summary>
		/// 通过MultipartFormDataContent上传
		/// </summary>
		public static string HttpClientPost(string url, MultipartFormDataContent content)
		{
			try
			{
				// Same header adjustment as the async multipart overload, then the call blocks on
				// Result.
				content.Headers.ContentType.MediaType = "multipart/form-data";

				var httpResponseMessage = HttpClient.PostAsync(url, content);
				if (httpResponseMessage.Result.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Result.Content.ReadAsStringAsync().Result;
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.Result.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Result.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}


		//
		// 摘要:
		//     Post a request to the provided url with the specific content.
		//
		// 参数:
		//   url:
		//     the request url.
		//
		//   content:
		//     the request content.
		//
		//   isDefult :
		//     false to set the Content-Type to application/json
		//
		// 返回结果:
		//     result string on success,null if failed.
		public static string HttpClientPost(string url, string content, bool isDefult = true)
		{
			try
			{
				HttpContent httpContent = new StringContent(content);
				// With the default true, the body keeps StringContent's text/plain type; only
				// passing false switches it to application/json.
				if (isDefult == false)
				{
					httpContent.Headers.ContentType =
						new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
				}

				var httpResponseMessage = HttpClient.PostAsync(url, httpContent);
				if (httpResponseMessage.Result.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Result.Content.ReadAsStringAsync().Result;
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.Result.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Result.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}


		/// <summary>
		/// 通过MultipartFormDataContent上传
		/// </summary>
		public static async Task<string> HttpClientFilePostAsync(string url, MultipartFormDataContent content)
		{
			try
			{
				// Unlike the async multipart overload of HttpClientPostAsync, this one leaves the
				// content's Content-Type exactly as the caller built it.
				HttpResponseMessage httpResponseMessage = await HttpClient.PostAsync(url, content);
				if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Content.ReadAsStringAsync().Result;
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}

		/// <summary>
		/// 文件上传
		/// </summary>
		public static async Task<string> HttpClientPostAsync(string url, StreamContent content)
		{
			try
			{
				// The stream content goes out with whatever headers the caller set on it; nothing
				// is added here.
				HttpResponseMessage httpResponseMessage = await HttpClient.PostAsync(url, content);
				if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return httpResponseMessage.Content.ReadAsStringAsync().Result;
				}
				else
				{
					string msg = "StatusCode: " + httpResponseMessage.StatusCode.ToString() +
										 " ,Result :" + httpResponseMessage.Content.ReadAsStringAsync().Result;
					AnotarLogger.Error(msg);
					return null;
				}
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}


		/// <summary>
		/// JSON POST with an optional bearer token. It returns the body for any status and reports
		/// failures by throwing, not by logging or returning null.
		/// </summary>
		public static async System.Threading.Tasks.Task<string> HttpClientPostAsync2(string url, string content, string token = "")
		{
			try
			{
				HttpContent httpContent = new StringContent(content);
				httpContent.Headers.ContentType =
					new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

				var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = httpContent };
				// An empty token sends the request without an Authorization header.
				if (!string.IsNullOrEmpty(token))
				{
					// The token is set on this request only.
					request.Headers.Authorization =
						new AuthenticationHeaderValue("Bearer", token);
				}

				var httpResponseMessage = await HttpClient.SendAsync(request);
				var statusCode = httpResponseMessage.StatusCode;
				// No status check is made, so a 400 or 500 reply's body comes back to the caller
				// like a normal result.
				return httpResponseMessage.Content.ReadAsStringAsync().Result;
			}
			catch (HttpRequestException exception)
			{
				// Network-level failures are rewrapped with the message "Internet error", and the
				// original is kept as InnerException. Any other exception, such as a timeout,
				// falls through to the general catch below.
				throw new HttpRequestException("Internet error", exception);
			}
			catch (Exception exception)
			{
				throw new Exception("Post filed", exception);
			}
		}


		/// <summary>
		/// GET with an optional bearer token. Unlike the one-argument overload, it throws on
		/// failure instead of returning null.
		/// </summary>
		public static async System.Threading.Tasks.Task<string> HttpClientGetAsync(string url, string token = "")
		{
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Get, url);
				if (!string.IsNullOrEmpty(token))
				{
					request.Headers.Authorization =
						new AuthenticationHeaderValue("Bearer", token);
				}

				// EnsureSuccessStatusCode throws HttpRequestException on a non-success status, so an
				// error reply raises an exception here instead of returning a body.
				var httpResponseMessage = await HttpClient.SendAsync(request);
				httpResponseMessage.EnsureSuccessStatusCode();
				return await httpResponseMessage.Content.ReadAsStringAsync();
			}
			catch (HttpRequestException exception)
			{
				// A 404 reaches this catch through EnsureSuccessStatusCode and is rethrown as
				// HttpRequestException with the first one as its inner exception.
				throw new HttpRequestException("Internet error", exception);
			}
			catch (Exception exception)
			{
				throw new Exception("Get filed", exception);
			}
		}

		//
		// 摘要:
		//     GET a request to the provided url.
		//
		// 参数:
		//   url:
		//     request url
		//
		// 返回结果:
		//     result json string on success,null if failed.
		public static async Task<string> HttpClientGetAsync(string url)
		{
			try
			{
				// A call with only a URL binds to this overload rather than the token one, because
				// C# prefers a candidate that needs no omitted optional argument. GetStringAsync
				// throws on a non-success status, so such replies end in the catch and return
				// null.
				return await HttpClient.GetStringAsync(url);
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}

		//
		// 摘要:
		//     GET a request to the provided url.
		//
		// 参数:
		//   url:
		//     request url
		//
		// 返回结果:
		//     result json string on success,null if failed.
		public static string HttpClientGet(string url)
		{
			try
			{
				// Blocking form of the GET above. A failure arrives as an AggregateException from
				// Result, is logged, and null is returned.
				return HttpClient.GetStringAsync(url).Result;
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				AnotarLogger.Error(msg);
				return null;
			}
		}
	}
}
