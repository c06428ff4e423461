/*
 * Downloads one object from an Aliyun OSS bucket to a local file with an access key pair and
 * security token. The caller sets the credential, endpoint, ObjectName and DirToDownload
 * properties, subscribes to StreamProgressChangedEvent if needed, then calls OssDownload.
 * OssDownload streams the object into DirToDownload in 4096-byte reads and reports progress as a
 * percentage.
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Helper;
using IniParser;
using IniParser.Model;
using Newtonsoft.Json;
using System;
using System.IO;
using Zenvitor.VideoEditor.Exceptions;

namespace Zenvitor.VideoEditor.Model
{
	public class OssHelper
	{
		private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Model.OssHelper");

		#region 属性
		public string AccessKeyId { get; set; }
		public string AccessKeySecret { get; set; }
		public string Endpoint { get; set; }
		public string SecurityToken { get; set; }

		public string ObjectName { get; set; }
		public string DirToDownload { get; set; }

		#endregion

		public event Action<double> StreamProgressChangedEvent;

		/// <summary>
		/// Returns true once the copy loop ends. OSS errors are logged with their error code,
		/// request id and host id, any other exception with its message, and both cases return
		/// false.
		/// </summary>
		public bool OssDownload(string bucketName)
		{
			try
			{
				var client = new OssClient(Endpoint, AccessKeyId, AccessKeySecret, SecurityToken);
				var request = new GetObjectRequest(bucketName, ObjectName);

				request.StreamTransferProgress += streamProgressCallback;
				var result = client.GetObject(request);

				#region  direct byte read best
				using (Stream requestStream = result.Content)
				{
					// DirToDownload is opened as a file path with FileMode.Create, so an existing
					// file there is overwritten.
					using (FileStream fs = System.IO.File.Open(DirToDownload, FileMode.Create))
					{
						int bufferSize = 4096;
						byte[] buffer = new byte[bufferSize];
						do
						{
							bufferSize = requestStream.Read(buffer, 0, bufferSize);
							fs.Write(buffer, 0, bufferSize);
						} while (bufferSize != 0);

					}
				}
				#endregion

				return true;
					
			}
			catch (OssException ex)
			{
				AnotarLogger.ErrorFormat("OssDownload Failed with error code: {0}; Error info: {1}. \nRequestID:{2}\tHostID:{3}",
					ex.ErrorCode, ex.Message, ex.RequestId, ex.HostId);
				return false;
			}
			catch (Exception ex)
			{
				AnotarLogger.ErrorFormat("OssDownload Failed with error info: {0}", ex.Message.ToString());
				
				return false;
			}
		}



		/// <summary>
		/// Integer percentage of bytes transferred, e.g. 512 of 2048 gives 25; a total of 0 reports
		/// 0.
		/// </summary>
		private void streamProgressCallback(object sender, StreamTransferProgressArgs args)
		{
            var progressivePercent = args.TotalBytes != 0 ? args.TransferredBytes * 100 / args.TotalBytes : 0;
            StreamProgressChangedEvent?.Invoke(progressivePercent);
        }

       
    }
}
