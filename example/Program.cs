/*
 * Sends two requests without their own callbacks, so their answers reach the global callback,
 * which releases the semaphore. It prints a refused request's code and text, then quits, and waits
 * for the quit notice before disposing.
 */
using System;
using System.Threading;
using SyriRen;

var answers = new SemaphoreSlim(0);
var api = new GalveRenAPI(e =>
{
    QuantData d = e.quantData;
    Console.WriteLine($"{e.EventType} #{e.RequestID}: dates [{string.Join(", ", d.ArrDateTime)}] codes [{string.Join(", ", d.ArrWindCode)}] fields [{string.Join(", ", d.ArrWindFields)}] values [{string.Join(", ", (double[])d.MatrixData)}]");
    answers.Release();
    return 0;
});
api.WSD("600000.SH,000001.SZ", "OPEN,CLOSE", new DateTime(2024, 1, 1), new DateTime(2024, 1, 7), "", null);
api.TDaysCount(new DateTime(2024, 1, 1), new DateTime(2024, 1, 7), "", null);
// 2024-02-30 is not a valid date, so TDays is expected to return a negative error code instead of
// a request ID.
var refused = (eWQErr)api.TDays("2024-02-30", "2024-03-08", "", null);
Console.WriteLine($"Refused: {(int)refused} {api.WErr(refused, eLang.Chinese)} / {api.WErr(refused, eLang.English)}");
answers.Wait();
answers.Wait();
api.AuthQuit();
answers.Wait();
api.Dispose();
