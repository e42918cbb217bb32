using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using static System.Runtime.InteropServices.ComWrappers;
#pragma warning disable CS8500 // "This takes the address of, gets the size of, or declares a pointer to a managed type"
#pragma warning disable CS9216 // A value of type 'System.IntPtr' converted to a different pointer type 'delegate*<void*, HRESULT>' may cause a runtime exception

namespace WinRT.BabeGenericHelpers
{
#if BABE_WINRT_RUNTIME
    public static
#else
    internal static
#endif
    class GlobalVtableLookup
    {
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        private static ComWrappers.ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            var typeString = type.ToString();
            switch (typeString)
            {
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                case "System.Collections.Specialized.ReadOnlyList":
                    return new[]
                        {
                            new ComInterfaceEntry
                            {
                                IID = global::ABI.System.Collections.IListMethods.IID,
                                Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr
                            },
                            new ComInterfaceEntry
                            {
                                IID = global::ABI.System.Collections.IEnumerableMethods.IID,
                                Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr
                            },
                        };
            }
            return null;
        }

        private static string LookupRuntimeClassName(Type type)
        {
            var typeString = type.ToString();
            switch (typeString)
            {
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                case "System.Collections.Specialized.ReadOnlyList":
                    return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            return null;
        }
    }
}
