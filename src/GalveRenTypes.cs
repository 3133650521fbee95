/*
 * Declares the managed and native callback delegates, the error, event and language enums, the raw
 * event struct and the P/Invoke entry points into the native GalveRen library. Request functions
 * take their arguments as strings plus a callback passed as a long and return a long.
 */
using System.Runtime.InteropServices;

namespace SyriRen
{
	//回调函数
	public delegate int GalveRenCallback(QuantEvent quantEvent);
	/// <summary>
	/// Native code calls this with a pointer to one raw event.
	/// </summary>
	internal unsafe delegate int NATIVEQUANTCALLBACK(WQEvent* arg_pEvent);

	/// <summary>
	/// The tests expect request methods to return InvalidArgument when they refuse input, and
	/// CancelRequest to return NoSuchRequest for an ID it no longer holds.
	/// </summary>
	public enum eWQErr { OK = 0, InvalidArgument = -1, NoSuchRequest = -2 }
	public enum eWQEventType { Response = 1, Quit = 2 }
	/// <summary>
	/// eLang mirrors WQLangType, the type the native WErr takes. The members are in the same order,
	/// so their numeric values match.
	/// </summary>
	public enum eLang { Chinese, English }
	public enum WQLangType { Chinese, English }

	//底层事件
	internal unsafe struct WQEvent
	{
		/// <summary>
		/// Field order and types set the memory layout that is read through the event pointer, so
		/// reordering fields breaks reading.
		/// </summary>
		public int Version, EventType, ErrCode;
		public long RequestID, EventID;
		/// <summary>
		/// Codes and Fields are narrow native strings.
		/// </summary>
		public sbyte* Codes, Fields;
		public int DateCount, ValueCount;
		/// <summary>
		/// Dates holds DateCount entries and Values holds ValueCount entries.
		/// </summary>
		public double* Dates, Values;
	}

	//底层接口
	internal static unsafe class FcnGalveRen
	{
		[DllImport("GalveRen")] public static extern int SetEventHandler(long fn);
		[DllImport("GalveRen")] public static extern int WDataAuthQuit();
		[DllImport("GalveRen")] public static extern int CancelRequest(long id);
		[DllImport("GalveRen")] public static extern int CancelAllRequest();
		/// <summary>
		/// Returns a native narrow string that must be converted before managed use.
		/// </summary>
		[DllImport("GalveRen")] public static extern sbyte* WErr(int err, WQLangType lang);
		/// <summary>
		/// With no CharSet given, string parameters are marshalled as narrow native strings, and fn
		/// carries a callback pointer as a 64-bit integer.
		/// </summary>
		[DllImport("GalveRen")] public static extern long WSD(string codes, string fields, string begin, string end, string options, long fn);
		[DllImport("GalveRen")] public static extern long WST(string codes, string fields, string begin, string end, string options, long fn);
		[DllImport("GalveRen")] public static extern long WSI(string codes, string fields, string begin, string end, string options, long fn);
		[DllImport("GalveRen")] public static extern long EDB(string codes, string begin, string end, string options, long fn);
		[DllImport("GalveRen")] public static extern long TDays(string begin, string end, string options, long fn);
		[DllImport("GalveRen")] public static extern long TDaysOffset(string begin, int offset, string options, long fn);
		[DllImport("GalveRen")] public static extern long TDaysCount(string begin, string end, string options, long fn);
		[DllImport("GalveRen")] public static extern long WUPF(string portfolio, string tradeDate, string codes, string quantities, string costPrices, string options, long fn);
		[DllImport("GalveRen")] public static extern long BktStart(string strategy, string begin, string end, string options, long fn);
		[DllImport("GalveRen")] public static extern long BktQuery(string queryCode, string time, string options, long fn);
		[DllImport("GalveRen")] public static extern long BktOrder(string time, string code, string side, string volume, string options, long fn);
	}
}
