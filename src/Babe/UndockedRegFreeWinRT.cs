using WinRT;
using System;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    class AutoInitialize
    {
        /// <summary>
        /// A module initializer runs before any other code in the assembly, including Main.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        static internal void InitializeWindowsAppSDK() 
        {
            Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }

    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    class AutoInitialize
    {
        static internal void AccessWindowsAppSDK()
        {
            // The below line is required to manually set the EnvironmentVariable for base folder, else
            // after changing the EXE name, the WindowsAppSDK will not be able to be initialized sucessfully.

            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

            // The returned status is ignored.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll")]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
