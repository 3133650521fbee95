/*
 * Wraps a native request interface: each query method turns its arguments into strings and hands
 * them to FcnGalveRen with a native callback pointer from a QuantCallbackHelper, getting back a
 * request id. Helpers route their events through _OnHelperCallback, which passes them on to that
 * helper's ManagedQuantCallback. Helpers for single requests are kept in a lock-guarded dictionary
 * keyed by request id, and cancelling one id or all ids drops the matching entries. A single
 * global event handler is registered by the callback constructor or SetEventHandler, and Dispose
 * passes 0 in its place.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SyriRen
{
	public partial class GalveRenAPI : System.IDisposable
	{
		/// <summary>
		/// Holds the helper last registered as the global event handler; each SetEventHandler call
		/// replaces it.
		/// </summary>
		private QuantCallbackHelper _GlobalCallbackHelper;
		/// <summary>
		/// Maps request id to helper, only for requests sent with a non-null callback that got a
		/// positive id; within this class entries leave only through CancelRequest or
		/// CancelAllRequest, and every access locks on the dictionary itself.
		/// </summary>
		private readonly Dictionary<long, QuantCallbackHelper> _dtOneCallbackHelper;
		private readonly Dictionary<long, QuantCallbackHelper> _dtSubCallbackHelper;

		//构造函数, 保存回调指针并注册到底层接口;
		public GalveRenAPI(GalveRenCallback fnCallback)
		{
			this._dtOneCallbackHelper = new Dictionary<long, QuantCallbackHelper>();
			// The global helper is built with -1, whereas helpers for single requests in
			// _SendRequest get 1.
			QuantCallbackHelper helper = new QuantCallbackHelper(this._OnHelperCallback, fnCallback, -1);
			this._GlobalCallbackHelper = helper;
			// Unlike SetEventHandler, this ignores the native return code.
			FcnGalveRen.SetEventHandler(helper.GetNativeCallback());
		}
		public GalveRenAPI()
		{
			// No event handler is registered here; SetEventHandler can register one later.
			this._dtOneCallbackHelper = new Dictionary<long, QuantCallbackHelper>();
		}
		private void ReleaseEventHandler()
		{
			// Passes 0 in place of a callback pointer, the same call Dispose makes.
			FcnGalveRen.SetEventHandler(0L);
		}
		public eWQErr SetEventHandler(GalveRenCallback fnCallback)
		{
			// Replaces the global helper, and the native return code is cast to eWQErr for the
			// caller.
			QuantCallbackHelper helper = new QuantCallbackHelper(this._OnHelperCallback, fnCallback, -1);
			this._GlobalCallbackHelper = helper;
			return (eWQErr)FcnGalveRen.SetEventHandler(helper.GetNativeCallback());
		}
		public eWQErr AuthQuit()
		{
			return (eWQErr)FcnGalveRen.WDataAuthQuit();
		}
		public long WSD(string windcode, string indicators, DateTime dtimeBegin, DateTime dtimeEnd, string @params, GalveRenCallback callback)
		{
			// Date only: "yyyy-MM-dd" gives a four-digit year and two-digit month and day joined
			// by hyphens, dropping the time of day.
			string strBeginTime = dtimeBegin.ToString("yyyy-MM-dd");
			string strEndTime = dtimeEnd.ToString("yyyy-MM-dd");
			return this.WSD(windcode, indicators, strBeginTime, strEndTime, @params, callback);
		}
		public long WST(string windcode, string indicators, DateTime dtimeBegin, DateTime dtimeEnd, string @params, GalveRenCallback callback)
		{
			// "HH" is the 24-hour clock; in a custom format the ':' becomes the current culture's
			// time separator.
			string strBeginTime = dtimeBegin.ToString("yyyy-MM-dd HH:mm:ss");
			string strEndTime = dtimeEnd.ToString("yyyy-MM-dd HH:mm:ss");
			return this.WST(windcode, indicators, strBeginTime, strEndTime, @params, callback);
		}
		public long WSI(string windcode, string indicators, DateTime dtimeBegin, DateTime dtimeEnd, string @params, GalveRenCallback callback)
		{
			string strBeginTime = dtimeBegin.ToString("yyyy-MM-dd HH:mm:ss");
			string strEndTime = dtimeEnd.ToString("yyyy-MM-dd HH:mm:ss");
			return this.WSI(windcode, indicators, strBeginTime, strEndTime, @params, callback);
		}
		public long WUPF(string portfolioName, DateTime TradeDate, string WindCode, string Quantity, string CostPrice, string @params, GalveRenCallback callback)
		{
			// Compact form with no separators, unlike the hyphenated dates of the other overloads.
			string strTradeDate = TradeDate.ToString("yyyyMMdd");
			return this.WUPF(portfolioName, strTradeDate, WindCode, Quantity, CostPrice, @params, callback);
		}
		public long TDays(DateTime dtimeBegin, DateTime dtimeEnd, string @params, GalveRenCallback callback)
		{
			return this.TDays(dtimeBegin.ToString("yyyy-MM-dd"), dtimeEnd.ToString("yyyy-MM-dd"), @params, callback);
		}
		public long TDaysOffset(DateTime dtimeBegin, int offset, string @params, GalveRenCallback callback)
		{
			string strBeginTime = dtimeBegin.ToString("yyyy-MM-dd");
			return this.TDaysOffset(strBeginTime, offset, @params, callback);
		}
		public long TDaysCount(DateTime dtimeBegin, DateTime dtimeEnd, string @params, GalveRenCallback callback)
		{
			string strBeginTime = dtimeBegin.ToString("yyyy-MM-dd");
			return this.TDaysCount(strBeginTime, dtimeEnd.ToString("yyyy-MM-dd"), @params, callback);
		}
		public long EDB(string windcode, DateTime dtimeBegin, DateTime dtimeEnd, string @params, GalveRenCallback callback)
		{
			string strBeginTime = dtimeBegin.ToString("yyyy-MM-dd");
			return this.EDB(windcode, strBeginTime, dtimeEnd.ToString("yyyy-MM-dd"), @params, callback);
		}
		public long BktStart(string StrategyName, DateTime StartDate, DateTime EndDate, string @params, GalveRenCallback callback)
		{
			string strBeginTime = StartDate.ToString("yyyy-MM-dd");
			return this.BktStart(StrategyName, strBeginTime, EndDate.ToString("yyyy-MM-dd"), @params, callback);
		}
		public long BktQuery(string qrycode, DateTime qrytime, string @params, GalveRenCallback callback)
		{
			string strQueryTime = qrytime.ToString("yyyy-MM-dd HH:mm:ss");
			return this.BktQuery(qrycode, strQueryTime, @params, callback);
		}
		public long BktOrder(DateTime TradeTime, string SecurityCode, string TradeSide, int TradeVol, string @params, GalveRenCallback callback)
		{
			string strTradeTime = TradeTime.ToString("yyyy-MM-dd HH:mm:ss");
			// The volume is sent as text, so 500 becomes "500".
			return this.BktOrder(strTradeTime, SecurityCode, TradeSide, TradeVol.ToString(), @params, callback);
		}
		public long WSD(string windcode, string indicators, string beginTime, string endTime, string @params, GalveRenCallback callback)
		{
			// The lambda defers the native call until _SendRequest has made the callback pointer,
			// which arrives as fn.
			return this._SendRequest(callback, fn => FcnGalveRen.WSD(windcode, indicators, beginTime, endTime, @params, fn));
		}
		public long WST(string windcode, string indicators, string beginTime, string endTime, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.WST(windcode, indicators, beginTime, endTime, @params, fn));
		}
		public long WSI(string windcode, string indicators, string beginTime, string endTime, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.WSI(windcode, indicators, beginTime, endTime, @params, fn));
		}
		public long WUPF(string portfolioName, string TradeDate, string WindCode, string Quantity, string CostPrice, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.WUPF(portfolioName, TradeDate, WindCode, Quantity, CostPrice, @params, fn));
		}
		public long TDays(string beginTime, string endTime, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.TDays(beginTime, endTime, @params, fn));
		}
		public long TDaysOffset(string beginTime, int offset, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.TDaysOffset(beginTime, offset, @params, fn));
		}
		public long TDaysCount(string beginTime, string endTime, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.TDaysCount(beginTime, endTime, @params, fn));
		}
		public long EDB(string windcode, string beginTime, string endTime, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.EDB(windcode, beginTime, endTime, @params, fn));
		}
		public long BktStart(string StrategyName, string StartDate, string EndDate, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.BktStart(StrategyName, StartDate, EndDate, @params, fn));
		}
		public long BktQuery(string qrycode, string qrytime, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.BktQuery(qrycode, qrytime, @params, fn));
		}
		public long BktOrder(string TradeTime, string SecurityCode, string TradeSide, string TradeVol, string @params, GalveRenCallback callback)
		{
			return this._SendRequest(callback, fn => FcnGalveRen.BktOrder(TradeTime, SecurityCode, TradeSide, TradeVol, @params, fn));
		}
		//发送请求, 并记录其回调;
		private long _SendRequest(GalveRenCallback arg_callback, Func<long, long> arg_fnRequest)
		{
			// A null callback creates no helper, so 0 is passed as the native pointer and nothing
			// is recorded.
			QuantCallbackHelper helper = (arg_callback == null) ? null : new QuantCallbackHelper(this._OnHelperCallback, arg_callback, 1);
			long nWQId = arg_fnRequest((helper == null) ? 0L : helper.GetNativeCallback());
			// Ids of 0 or below are still returned to the caller but are not recorded.
			this._RecordOneCallback(nWQId, helper);
			return nWQId;
		}
		//显式取消一个特定的请求,或全部取消;
		public eWQErr CancelRequest(long arg_nWQID)
		{
			// An id of 0 means cancel everything, the same work CancelAllRequest does.
			if (arg_nWQID == 0L)
			{
				int result = FcnGalveRen.CancelAllRequest();
				this._ClearSubCallback();
				return (eWQErr)result;
			}
			// The native cancel runs first and its result is returned; whether a helper was
			// actually removed is ignored.
			int result2 = FcnGalveRen.CancelRequest(arg_nWQID);
			this._CancelSubCallback(arg_nWQID);
			return (eWQErr)result2;
		}
		//显式取消全部请求;
		public eWQErr CancelAllRequest()
		{
			int result = FcnGalveRen.CancelAllRequest();
			this._ClearSubCallback();
			return (eWQErr)result;
		}
		//错误转换
		public unsafe string WErr(eWQErr arg_eWQErr, eLang arg_eLang)
		{
			// The error code goes over as an int and the language is cast to WQLangType by numeric
			// value; the returned pointer is copied into a managed string up to its terminating
			// null.
			return new string(FcnGalveRen.WErr((int)arg_eWQErr, (WQLangType)arg_eLang));
		}
		//记录回调
		private void _RecordOneCallback(long arg_nWQId, QuantCallbackHelper arg_callbackhelper)
		{
			// Only positive ids that come with a helper are stored.
			if (arg_nWQId > 0L && arg_callbackhelper != null)
			{
				Monitor.Enter(this._dtOneCallbackHelper);
				try
				{
					if (this._dtOneCallbackHelper.ContainsKey(arg_nWQId))
					{
						// A repeated id throws after the native request has already been sent, so
						// the caller of the public method gets the exception instead of the id.
						throw new Exception(string.Format("{0}已经是一个记录在案的RequestId", arg_nWQId));
					}
					this._dtOneCallbackHelper.Add(arg_nWQId, arg_callbackhelper);
				}
				finally
				{
					Monitor.Exit(this._dtOneCallbackHelper);
				}
			}
		}
		//清除一个或全部子回调记录;
		private bool _CancelSubCallback(long arg_nWQId)
		{
			// Monitor.Enter and Exit in try/finally act like lock; all three methods lock the same
			// dictionary object.
			Monitor.Enter(this._dtOneCallbackHelper);
			bool result;
			try
			{
				// False when the id was never recorded, for example a request sent without a
				// callback.
				result = this._dtOneCallbackHelper.Remove(arg_nWQId);
			}
			finally
			{
				Monitor.Exit(this._dtOneCallbackHelper);
			}
			return result;
		}
		private void _ClearSubCallback()
		{
			Monitor.Enter(this._dtOneCallbackHelper);
			try
			{
				this._dtOneCallbackHelper.Clear();
			}
			finally
			{
				Monitor.Exit(this._dtOneCallbackHelper);
			}
		}
		//CallbackHelper的回调插件
		private int _OnHelperCallback(QuantCallbackHelper callbackhelper, QuantEvent arg_QuantData)
		{
			if (callbackhelper != null)
			{
				// Returns whatever the helper's handler returns; a null helper gives -1.
				return callbackhelper.ManagedQuantCallback(arg_QuantData);
			}
			return -1;
		}
		protected virtual void Dispose(bool disposing)
		{
			// Only the explicit Dispose path unregisters the handler; disposing set to false does
			// nothing here.
			if (disposing)
			{
				FcnGalveRen.SetEventHandler(0L);
			}
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
