/*
 * Converts events from a native quant interface into managed QuantEvent objects and hands them to
 * a managed helper delegate. QuantCallbackHelper binds a delegate to its own _NativeCallback, and
 * GetNativeCallback exposes that delegate to native code as a function pointer. Each native call
 * copies the dates, codes, fields and values out of the WQEvent pointer, counts the call, and
 * returns the helper delegate's result.
 */
using System;
using System.Runtime.InteropServices;

namespace SyriRen
{
    //量化数据回调参数
    public class QuantData
    {
        public DateTime[] ArrDateTime;//日期列
        public string[] ArrWindCode;//代码列
        public string[] ArrWindFields;//字段列表
        /// <summary>
        /// In events built by _NativeCallback this holds a double[] copied from the native Values
        /// buffer.
        /// </summary>
        public object MatrixData; //embeded way to return data 
    }
    //量化事件泛型
    public class QuantEvent
    {
        public int Version;//版本号
        public eWQEventType EventType;//事件类型
        public eWQErr ErrCode;//错误码 
        public long RequestID;//请求标识
        public long EventID;//事件编码 唯一
        public QuantData quantData; //量化数据
    }

    //量化回调辅助类
    //内部使用，将Native接口回调转为.Net事件回调
    internal partial class QuantCallbackHelper:IDisposable
    {
        public delegate int ONQUANTCALLBACKHELPER(QuantCallbackHelper helper, QuantEvent quantEvent);

        public readonly GalveRenCallback ManagedQuantCallback;

        private readonly ONQUANTCALLBACKHELPER _fnHelperCallback;
        /// <summary>
        /// The delegate must stay reachable for as long as native code holds the pointer from
        /// GetNativeCallback, because GetFunctionPointerForDelegate does not keep it alive.
        /// </summary>
        private  NATIVEQUANTCALLBACK _delegateNativeCallback;

        private int _nMaxCallCount;
        private int _nCallCount;
        private unsafe void* _hLogonEvent;

        public unsafe QuantCallbackHelper(ONQUANTCALLBACKHELPER arg_helperCallback, GalveRenCallback arg_managedCallback, int arg_nMaxCallCount)
        {
            _fnHelperCallback = arg_helperCallback;
            _nMaxCallCount = arg_nMaxCallCount;
            _nCallCount = 0;
            ManagedQuantCallback = arg_managedCallback;
            // The delegate is created once here, so every GetNativeCallback call returns a pointer
            // for the same instance.
            _delegateNativeCallback = this._NativeCallback;
        }

        //取得交给底层接口的回调指针
        public long GetNativeCallback()
        {
            return (long)Marshal.GetFunctionPointerForDelegate(_delegateNativeCallback);
        }

        //将底层事件转为QuantEvent
        private unsafe int _NativeCallback(WQEvent* arg_pEvent)
        {
            QuantData quantData = new QuantData();
            // Dates arrive as OLE Automation doubles, so 45000.5 becomes noon on the day 45000
            // days after 30 Dec 1899.
            quantData.ArrDateTime = Array.ConvertAll(new ReadOnlySpan<double>(arg_pEvent->Dates, arg_pEvent->DateCount).ToArray(), DateTime.FromOADate);
            // new string(char*) reads up to the null terminator, and splitting "A,,B," gives
            // ["A","B"].
            quantData.ArrWindCode = new string(arg_pEvent->Codes).Split(',', StringSplitOptions.RemoveEmptyEntries);
            quantData.ArrWindFields = new string(arg_pEvent->Fields).Split(',', StringSplitOptions.RemoveEmptyEntries);
            quantData.MatrixData = new ReadOnlySpan<double>(arg_pEvent->Values, arg_pEvent->ValueCount).ToArray();
            QuantEvent quantEvent = new QuantEvent();
            quantEvent.Version = arg_pEvent->Version;
            quantEvent.EventType = (eWQEventType)arg_pEvent->EventType;
            quantEvent.ErrCode = (eWQErr)arg_pEvent->ErrCode;
            quantEvent.RequestID = arg_pEvent->RequestID;
            quantEvent.EventID = arg_pEvent->EventID;
            quantEvent.quantData = quantData;
            // Incremented once per native event before the helper runs, so CallCount already
            // includes the current event.
            _nCallCount++;
            // The helper delegate's return value is passed back to the native caller as this
            // callback's result.
            return _fnHelperCallback(this, quantEvent);
        }

        private void lp()
        {

        }

        public int MaxCallCount
        {
            get { return _nMaxCallCount; }
        }

        public int CallCount
        {
            get { return _nCallCount; }
        }

        public unsafe void* LogonEvent
        {
            get { return _hLogonEvent; }
        }
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);

        }


    }
}
