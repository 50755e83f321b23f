/*
 * Handles session lock and unlock with the supplied callbacks. On lock it stops standby only if it
 * is on, and records that it did. On unlock it resumes only when that record is set, clearing it
 * first. Other reasons do nothing.
 */
using Microsoft.Win32;

namespace MicPen.Core;

/// <summary>
/// PC がロックされたら待機を止め、ロックが解けたら、ロックで止めたときだけ待機に戻す。
/// ロックの間に聞こえた声を、見えない画面に入れないため。
/// </summary>
public sealed class StandbyLockGuard(Func<bool> isStandbyOn, Func<Task> stop, Func<Task> resume)
{
    /// <summary>ロックで待機を止めた印。自分で止めていた待機は、ロックが解けても始めない</summary>
    private bool stoppedByLock;

    public async Task HandleAsync(SessionSwitchReason reason)
    {
        if (reason == SessionSwitchReason.SessionLock)
        {
            if (!isStandbyOn())
            {
                return;
            }

            stoppedByLock = true;
            Log.Info("PC がロックされたので、待機を止めます");
            await stop();
        }
        else if (reason == SessionSwitchReason.SessionUnlock && stoppedByLock)
        {
            stoppedByLock = false;
            Log.Info("PC のロックが解けたので、待機に戻ります");
            await resume();
        }
    }
}
