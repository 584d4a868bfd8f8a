/*
 * Runs an async operation on a Windows Forms STA thread with a message loop and returns its result
 * as a task. If the caller is already on such a thread, the operation runs inline. Otherwise a new
 * background STA thread creates a hidden control, queues the operation onto its own message loop,
 * and ends that loop once the operation completes or throws.
 */
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal static class StaUiDispatcher
{
    public static Task<T> RunAsync<T>(Func<Task<T>> operation)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA &&
            SynchronizationContext.Current is WindowsFormsSynchronizationContext)
        {
            return operation();
        }

        // RunContinuationsAsynchronously keeps code awaiting the returned task from resuming
        // inline on the private STA thread while it is completing.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var uiThread = new Thread(() =>
        {
            try
            {
                using var host = new Control();
                // CreateControl initializes a real handle without making the
                // private host visible.
                host.CreateControl();
                using var applicationContext = new ApplicationContext();
                // BeginInvoke queues the operation, so it starts only once Application.Run below
                // is pumping messages.
                host.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        completion.TrySetResult(await operation());
                    }
                    catch (Exception ex)
                    {
                        completion.TrySetException(ex);
                    }
                    finally
                    {
                        applicationContext.ExitThread();
                    }
                }));
                // A failure to set up the thread or its loop is reported through the same task.
                Application.Run(applicationContext);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "GaldaVio STA delivery"
        };
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        return completion.Task;
    }
}
