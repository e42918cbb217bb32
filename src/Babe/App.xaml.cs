/*
 * Starts the WinUI application: the constructor loads App.xaml, and OnLaunched creates and
 * activates the main window, then starts a background Velopack update check without awaiting it.
 * The update check only downloads a newer release; nothing shown here applies it or restarts. The
 * framework's XAML type and namespace lookups are forwarded to one lazily created metadata
 * provider.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Babe;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Velopack;
using WinRT;

namespace Babe
{
    /// <summary>
    /// These attributes give App its projected runtime class name and point to the details class
    /// that lists the interfaces it exposes to WinRT: IApplicationOverrides and
    /// IXamlMetadataProvider.
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.BabeVtableClasses.Babe_AppWinRTTypeDetails))]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Held in a field so the main window stays referenced after OnLaunched returns.
        /// </summary>
        MainWindow window;


        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            window = new MainWindow();
            window.Activate();

            // We intentionally don't await so failures don't affect app startup time.
            _ = Task.Run(CheckForUpdatesAsync);
        }

        /// <summary>
        /// Runs on the thread pool. Every exception is caught and written as a trace warning, so a
        /// failed network call or a missing install cannot fault the discarded task or reach the
        /// UI.
        /// </summary>
        static async Task CheckForUpdatesAsync()
        {
            try
            {
                var mgr = new UpdateManager("https://updates.example/windows/");

                // Skip when not installed or when a downloaded update is already waiting for a restart.
                if (!mgr.IsInstalled || mgr.UpdatePendingRestart != null)
                    return;

                // Look for a new update.
                var newVersion = await mgr.CheckForUpdatesAsync();
                // A null result means no newer release was found. After a download, later checks
                // in this process return early because UpdatePendingRestart is then set.
                if (newVersion != null)
                    await mgr.DownloadUpdatesAsync(newVersion);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Babe update check failed: {ex}");
            }
        }

        /// <summary>
        /// The flag is set before LoadComponent runs, so any repeat call returns without loading
        /// App.xaml a second time.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        #region IXamlMetadataProvider

        /// <summary>
        /// The provider is built on first access and then shared by all three IXamlMetadataProvider
        /// methods below.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private global::Babe.Babe_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                if (__appProvider == null)
                {
                    __appProvider = new global::Babe.Babe_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return _AppProvider.GetXamlType(type);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.String fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        private bool _contentLoaded;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2512")]
        private global::Babe.Babe_XamlTypeInfo.XamlMetaDataProvider __appProvider;
        #endregion
    }
}
