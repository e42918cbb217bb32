/*
 * Starts the WinUI app: Velopack's startup hooks run first, COM wrappers are set up next, and only
 * then is App created on the UI thread.
 */
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace Babe
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            VelopackApp.Build().Run();
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start(_ =>
            {
                // Lets awaits inside App resume on the UI thread's dispatcher queue.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                new App();
            });
        }
    }
}
