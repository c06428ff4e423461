/*
 * Holds one filter-track entry laid out for native marshaling; its path property converts between
 * a string and a fixed, zero-padded 260-byte UTF-8 buffer.
 */
using System.Runtime.InteropServices;

namespace Zenvitor.VideoEditor.Helper
{	
	public struct FilterContext
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=260)]
		private byte[] _path;
		public string path
		{
			get { return _path == null ? null : System.Text.Encoding.UTF8.GetString(_path).TrimEnd('\0'); }
			set 
			{ 
				_path = new byte[260];
				byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
				System.Buffer.BlockCopy(data, 0, _path, 0, data.Length); 
			}
		}
		public int type;
		public float offset;
		public float duration;
		public int grade;
	};
}
