using ABI.WinRT.Interop;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;

namespace WinRT.BabeVtableClasses
{
    #region Babe.Babe_XamlTypeInfo_XamlUserTypeWinRTTypeDetails
#if BABE_WINRT_RUNTIME
    public
#endif
    sealed class Babe_Babe_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] {
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                        },
                    };
        }
    }
    #endregion

    #region Babe.Babe_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails
#if BABE_WINRT_RUNTIME
    public
#endif
    sealed class Babe_Babe_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] {
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                        },
                    };
        }
    }
    #endregion

    #region Babe.MainWindowWinRTTypeDetails
#if BABE_WINRT_RUNTIME
    public
#endif
    sealed class Babe_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] {
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                        },
                    };
        }
    }
    #endregion

    #region Babe.AppWinRTTypeDetails
#if BABE_WINRT_RUNTIME
    public
#endif
    sealed class Babe_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] {
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                            Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                        },
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                        },
                    };
        }
    }
    #endregion

    #region Babe.Babe_XamlTypeInfo_XamlMemberWinRTTypeDetails
#if BABE_WINRT_RUNTIME
    public
#endif
    sealed class Babe_Babe_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] {
                        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                        },
                    };
        }
    }
    #endregion
}
