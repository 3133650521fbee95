/*
 * Runs the wrapper's requests against the native library. Most tests send one request with its own
 * callback and check the data that comes back. Other tests cover the global callback and the quit
 * notice, cancelling, refused input and the error text.
 */
using System.Collections.Concurrent;
using SyriRen;
using Xunit;

public class GalveRenAPITests
{
    private readonly GalveRenAPI api = new GalveRenAPI();
    /// <summary>
    /// Monday is 1 January 2024 and Friday is 5 January. Opening is 09:30 on Monday, from
    /// AddHours(9.5).
    /// </summary>
    private static readonly DateTime Monday = new DateTime(2024, 1, 1), Friday = new DateTime(2024, 1, 5), Opening = Monday.AddHours(9.5);

    /// <summary>
    /// Asks for Monday to Friday's trading days; a null callback sends the answer to the global
    /// callback.
    /// </summary>
    private static long Week(GalveRenAPI on, GalveRenCallback callback) => on.TDays(Monday, Friday, "", callback);

    // Sends a request with its own callback; returns the data that reaches it.
    private static QuantData Answer(Func<GalveRenCallback, long> request)
    {
        var answer = new TaskCompletionSource<QuantEvent>();
        long id = request(e => { answer.SetResult(e); return 0; });
        // Waits at most 5 seconds, so a lost answer fails the test instead of hanging it.
        Assert.True(answer.Task.Wait(5000));
        // Checks that the returned ID matches the event, so the answer belongs to this request.
        Assert.Equal(id, answer.Task.Result.RequestID);
        return answer.Task.Result.quantData;
    }

    [Fact]
    public void GlobalCallbackGetsAnswersWithoutCallbackAndTheQuitNoticeUntilDisposed()
    {
        var events = new BlockingCollection<QuantEvent>();
        // One token spans the whole test, so both Takes share a 5-second budget, and a Take throws
        // once it runs out.
        var timeout = new CancellationTokenSource(5000).Token;
        var global = new GalveRenAPI(e => { events.Add(e); return 0; });
        Assert.Equal(Week(global, null), events.Take(timeout).RequestID);
        // If this answer also reached the global callback, the Take below would get it instead of
        // the Quit event.
        Answer(cb => Week(global, cb));
        Assert.Equal(eWQErr.OK, global.AuthQuit());
        Assert.Equal(eWQEventType.Quit, events.Take(timeout).EventType);
        global.Dispose();
        Week(global, null);
        // After Dispose, the answer to this request with a callback marks the point by which the
        // earlier request would have been answered, so the Empty check sees whether anything
        // reached the global callback.
        Answer(cb => Week(global, cb));
        Assert.Empty(events);
    }

    [Fact]
    public void WSDGivesATradingDayRowOfEachCodeAndField()
    {
        // Sunday is the end date, but only five trading days come back, so index 4 is Friday. Two
        // codes, two fields and five days give 20 values.
        QuantData data = Answer(cb => api.WSD("A.SH,B.SZ", "OPEN,CLOSE", Monday, Friday.AddDays(2), "", cb));
        Assert.Equal(Friday, data.ArrDateTime[4]);
        Assert.Equal(new[] { "A.SH", "B.SZ" }, data.ArrWindCode);
        Assert.Equal(20, ((double[])data.MatrixData).Distinct().Count());
        // The string-date overload must give the same matrix as the DateTime one.
        Assert.Equal((double[])data.MatrixData, (double[])Answer(cb => api.WSD("A.SH,B.SZ", "OPEN,CLOSE", "20240101", "20240107", "", cb)).MatrixData);
    }

    [Fact]
    public void WSTGivesARowEachSecond()
    {
        // Opening to five seconds later gives six rows, so index 5 is the end time.
        Assert.Equal(Opening.AddSeconds(5), Answer(cb => api.WST("A.SH", "LAST", Opening, Opening.AddSeconds(5), "", cb)).ArrDateTime[5]);
    }

    [Fact]
    public void WSIGivesARowEachMinute()
    {
        Assert.Equal(Opening.AddMinutes(5), Answer(cb => api.WSI("A.SH", "CLOSE", Opening, Opening.AddMinutes(5), "", cb)).ArrDateTime[5]);
    }

    [Fact]
    public void EDBGivesTheCloseOfEachCode()
    {
        Assert.Equal(new[] { "CLOSE" }, Answer(cb => api.EDB("M001,M002", Monday, Friday, "", cb)).ArrWindFields);
    }

    [Fact]
    public void TDaysSkipsTheWeekend()
    {
        // Friday to the following Monday skips the weekend, giving two dates.
        Assert.Equal(new[] { Friday, Friday.AddDays(3) }, Answer(cb => api.TDays(Friday, Friday.AddDays(3), "", cb)).ArrDateTime);
    }

    [Fact]
    public void TDaysOffsetMovesBackOverTheWeekend()
    {
        Assert.Equal(new[] { Friday }, Answer(cb => api.TDaysOffset(Friday.AddDays(3), -1, "", cb)).ArrDateTime);
    }

    [Fact]
    public void TDaysCountCountsTradingDays()
    {
        // 1 to 31 January 2024 has 23 weekdays, and all are counted.
        Assert.Equal(new[] { 23.0 }, (double[])Answer(cb => api.TDaysCount(Monday, Monday.AddDays(30), "", cb)).MatrixData);
    }

    [Fact]
    public void WUPFUploadsHoldings()
    {
        QuantData data = Answer(cb => api.WUPF("P1", Friday, "A.SH,B.SZ", "100,200", "10.5,20.5", "", cb));
        Assert.Equal(Friday, data.ArrDateTime[0]);
        Assert.Equal(new[] { "Quantity", "CostPrice" }, data.ArrWindFields);
        // Values run code by code: A's quantity and cost, then B's.
        Assert.Equal(new[] { 100, 10.5, 200, 20.5 }, (double[])data.MatrixData);
    }

    [Fact]
    public void BacktestStartsOrdersAndQueries()
    {
        Assert.Equal(5, Answer(cb => api.BktStart("S1", Monday, Friday, "", cb)).ArrDateTime.Length);
        QuantData order = Answer(cb => api.BktOrder(Opening, "A.SH", "Sell", 500, "", cb));
        Assert.Equal(Opening, order.ArrDateTime[0]);
        // A sell of 500 is recorded as -500.
        Assert.Equal(new[] { -500.0 }, (double[])order.MatrixData);
        Assert.Equal(new[] { "Capital" }, Answer(cb => api.BktQuery("Capital", Opening, "", cb)).ArrWindFields);
    }

    [Fact]
    public void CancelDropsOneOrAllUnansweredRequests()
    {
        // CancelRequest(0) is expected to drop every waiting request, like CancelAllRequest.
        var forms = new Func<long, eWQErr>[] { id => api.CancelRequest(id), id => api.CancelRequest(0), id => api.CancelAllRequest() };
        for (int i = 0; i < forms.Length; i++)
        {
            var gate = new ManualResetEventSlim();
            var came = new List<long>();
            // This callback blocks until the gate opens, which keeps the next two requests
            // unanswered while the cancel runs.
            Week(api, e => { gate.Wait(5000); return 0; });
            long id = Week(api, e => { came.Add(e.RequestID); return 0; });
            long other = Week(api, e => { came.Add(e.RequestID); return 0; });
            Assert.Equal(eWQErr.OK, forms[i](id));
            gate.Set();
            Answer(cb => Week(api, cb));
            // Cancelling by ID leaves only the other request's answer. The other two forms leave
            // none.
            Assert.Equal(i == 0 ? new[] { other } : new long[0], came);
            // A cancelled ID is no longer known, whichever form cancelled it.
            Assert.Equal(eWQErr.NoSuchRequest, api.CancelRequest(id));
        }
    }

    [Fact]
    public void RefusedRequestReturnsANegativeCodeAndNeverCallsBack()
    {
        bool called = false;
        // Month 13 is invalid, so InvalidArgument comes back in place of a request ID.
        Assert.Equal((long)eWQErr.InvalidArgument, api.WSD("A.SH", "CLOSE", "2024-13-45", "2024-01-05", "", e => { called = true; return 0; }));
        // Waits for a later answer so that a stray callback would have run before called is
        // checked.
        Answer(cb => Week(api, cb));
        Assert.False(called);
    }

    [Fact]
    public void WErrGivesChineseAndEnglishText()
    {
        Assert.Equal("无效参数", api.WErr(eWQErr.InvalidArgument, eLang.Chinese));
        Assert.Equal("invalid argument", api.WErr(eWQErr.InvalidArgument, eLang.English));
    }
}
