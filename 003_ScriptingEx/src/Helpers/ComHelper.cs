using System.Runtime.InteropServices;

namespace Debugger.Scripting.Helpers
{
	/// <summary>
	/// Summary description for ComHelper.
	/// </summary>
	public class ComHelper
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="comObj"></param>
		public static void ReleaseComObject(object comObj)
		{
			// Null is ignored, so callers may pass references that were never set.
			if(comObj!=null)
				Marshal.ReleaseComObject(comObj);
		}
	}
}
