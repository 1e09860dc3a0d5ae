using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.System.WinRT;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32
{
	internal interface IVTable<TComInterface, TVTable> : IVTable where TComInterface : unmanaged, IVTable<TComInterface, TVTable> where TVTable : unmanaged
	{
		private protected static abstract unsafe void PopulateVTable(TVTable* vtable);

		unsafe static IUnknown.Vtbl* IVTable.VTable { get; } = (IUnknown.Vtbl*)CreateVTable();

		// One table per implementing type: IUnknown's slots first, then the interface's own.
		private static unsafe TVTable* CreateVTable()
		{
			TVTable* vtbl = (TVTable*)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(TVTable), sizeof(TVTable));
			ComHelpers.PopulateIUnknown<TComInterface>((IUnknown.Vtbl*)vtbl);
			TComInterface.PopulateVTable(vtbl);
			return vtbl;
		}
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	internal static class PInvoke
	{
		[DllImport("api-ms-win-core-winrt-l1-1-0.dll", EntryPoint = "RoActivateInstance", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows8.0")]
		internal static extern unsafe HRESULT RoActivateInstance(HSTRING activatableClassId, IInspectable** instance);

		[DllImport("api-ms-win-core-winrt-l1-1-0.dll", EntryPoint = "RoGetActivationFactory", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows8.0")]
		internal static extern unsafe HRESULT RoGetActivationFactory(HSTRING activatableClassId, Guid* iid
			, void** factory);

		[DllImport("api-ms-win-core-winrt-l1-1-0.dll", EntryPoint = "RoInitialize", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows8.0")]
		internal static extern HRESULT RoInitialize(RO_INIT_TYPE initType);


		[DllImport("api-ms-win-core-winrt-string-l1-1-0.dll", EntryPoint = "WindowsDeleteString", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows8.0")]
		internal static extern HRESULT WindowsDeleteString(HSTRING @string);

		[DllImport("api-ms-win-core-winrt-string-l1-1-0.dll", EntryPoint = "WindowsCreateString", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows8.0")]
		internal static extern unsafe HRESULT WindowsCreateString(PCWSTR sourceString, uint length
			, HSTRING* @string);

		[DllImport("KERNEL32.dll", EntryPoint = "GetApplicationUserModelId", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static extern unsafe WIN32_ERROR GetApplicationUserModelId(HANDLE hProcess, uint* applicationUserModelIdLength
			, PWSTR applicationUserModelId);

		[DllImport("KERNEL32.dll", EntryPoint = "GetCurrentPackageFullName", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows8.0")]
		internal static extern unsafe WIN32_ERROR GetCurrentPackageFullName(uint* packageFullNameLength
			, PWSTR packageFullName);

		[DllImport("KERNEL32.dll", EntryPoint = "GetPackagePathByFullName", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows8.1")]
		internal static extern unsafe WIN32_ERROR GetPackagePathByFullName(PCWSTR packageFullName
			, uint* pathLength, PWSTR path);

		[DllImport("OLE32.dll", EntryPoint = "CoRevokeClassObject", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows5.0")]
		internal static extern HRESULT CoRevokeClassObject(uint dwRegister);

		[DllImport("OLE32.dll", EntryPoint = "CoCreateInstance", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows5.0")]
		internal static extern unsafe HRESULT CoCreateInstance(Guid* rclsid
			, [Optional] IUnknown* pUnkOuter, CLSCTX dwClsContext, Guid* riid, void** ppv);

		[DllImport("SHELL32.dll", EntryPoint = "GetCurrentProcessExplicitAppUserModelID", ExactSpelling = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[SupportedOSPlatform("windows6.1")]
		internal static extern unsafe HRESULT GetCurrentProcessExplicitAppUserModelID(PWSTR* AppID);

		[DllImport("KERNEL32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
		internal static extern BOOL CloseHandleNative(HANDLE hObject);

		[DllImport("OLE32.dll", EntryPoint = "CoRegisterClassObject", ExactSpelling = true)]
		internal static extern unsafe HRESULT CoRegisterClassObjectNative(Guid* rclsid
			, IUnknown* pUnk, CLSCTX dwClsContext, uint flags, uint* lpdwRegister);

		// Helper functions

		[SupportedOSPlatform("windows8.0")]
		internal static unsafe HRESULT RoGetActivationFactory(HSTRING activatableClassId, in Guid iid, out void* factory)
		{
			fixed (Guid* iid2 = &iid)
			fixed (void** factory2 = &factory)
			{
				HRESULT __result = RoGetActivationFactory(activatableClassId, iid2, factory2);
				return __result;
			}
		}

		[SupportedOSPlatform("windows8.0")]
		internal static unsafe HRESULT WindowsCreateString(string sourceString, uint length, HSTRING* @string)
		{
			fixed (char* sourceString2 = sourceString)
			{
				HRESULT __result = WindowsCreateString(sourceString2, length, @string);
				return __result;
			}
		}

		[SupportedOSPlatform("windows5.0")]
		internal static BOOL CloseHandle(HANDLE hObject)
		{
			Marshal.SetLastSystemError(0);
			BOOL __result = CloseHandleNative(hObject);
			Marshal.SetLastPInvokeError(Marshal.GetLastSystemError());
			return __result;
		}

		internal static unsafe WIN32_ERROR GetApplicationUserModelId(HANDLE hProcess, ref uint applicationUserModelIdLength
			, PWSTR applicationUserModelId)
		{
			fixed (uint* applicationUserModelIdLength2 = &applicationUserModelIdLength)
			{
				WIN32_ERROR __result = GetApplicationUserModelId(hProcess, applicationUserModelIdLength2
					, applicationUserModelId);

				return __result;
			}
		}

		[SupportedOSPlatform("windows8.0")]
		internal static unsafe WIN32_ERROR GetCurrentPackageFullName(ref uint packageFullNameLength
			, PWSTR packageFullName)
		{
			fixed (uint* packageFullNameLength2 = &packageFullNameLength)
			{
				WIN32_ERROR __result = GetCurrentPackageFullName(packageFullNameLength2, packageFullName);
				return __result;
			}
		}

		[SupportedOSPlatform("windows8.1")]
		internal static unsafe WIN32_ERROR GetPackagePathByFullName(string packageFullName
			, ref uint pathLength, PWSTR path)
		{
			fixed (uint* pathLength2 = &pathLength)
			fixed (char* packageFullName2 = packageFullName)
			{
				WIN32_ERROR __result = GetPackagePathByFullName(packageFullName2, pathLength2, path);
				return __result;
			}
		}

		[SupportedOSPlatform("windows5.0")]
		internal static unsafe HRESULT CoRegisterClassObject(in Guid rclsid, IUnknown* pUnk
			, CLSCTX dwClsContext, REGCLS flags, out uint lpdwRegister)
		{
			fixed (uint* lpdwRegister2 = &lpdwRegister)
			fixed (Guid* rclsid2 = &rclsid)
			{
				HRESULT __result = CoRegisterClassObject(rclsid2, pUnk, dwClsContext, flags, lpdwRegister2);
				return __result;
			}
		}

		[SupportedOSPlatform("windows5.0")]
		internal static unsafe HRESULT CoRegisterClassObject(Guid* rclsid, IUnknown* pUnk
			, CLSCTX dwClsContext, REGCLS flags, uint* lpdwRegister)
		{
			HRESULT __result = CoRegisterClassObjectNative(rclsid, pUnk, dwClsContext, (uint)flags, lpdwRegister);
			return __result;
		}

		internal static unsafe HRESULT CoCreateInstance<T>(in Guid rclsid, IUnknown* pUnkOuter
			, CLSCTX dwClsContext, out T* ppv) where T : unmanaged
		{
			Guid riid = typeof(T).GUID;
			HRESULT __result = CoCreateInstance(in rclsid, pUnkOuter, dwClsContext, in riid, out void* ppv2);
			ppv = (T*)ppv2;
			return __result;
		}

		[SupportedOSPlatform("windows5.0")]
		internal static unsafe HRESULT CoCreateInstance(in Guid rclsid, IUnknown* pUnkOuter
			, CLSCTX dwClsContext, in Guid riid, out void* ppv)
		{
			fixed (void** ppv2 = &ppv)
			fixed (Guid* riid2 = &riid)
			fixed (Guid* rclsid2 = &rclsid)
			{
				HRESULT __result = CoCreateInstance(rclsid2, pUnkOuter, dwClsContext, riid2, ppv2);
				return __result;
			}
		}


		[SupportedOSPlatform("windows6.1")]
		internal static unsafe HRESULT GetCurrentProcessExplicitAppUserModelID(out PWSTR AppID)
		{
			fixed (PWSTR* AppID2 = &AppID)
			{
				HRESULT __result = GetCurrentProcessExplicitAppUserModelID(AppID2);
				return __result;
			}
		}
	}

	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	internal static class System_WinRT_IInspectable_Extensions
	{
		internal static unsafe HRESULT GetIids(this IInspectable.Interface @this, out uint iidCount, out Guid* iids)
		{
			fixed (Guid** iids2 = &iids)
			fixed (uint* iidCount2 = &iidCount)
			{
				HRESULT __result = @this.GetIids(iidCount2, iids2);
				return __result;
			}
		}

		internal static unsafe HRESULT GetTrustLevel(this IInspectable.Interface @this, out TrustLevel trustLevel)
		{
			fixed (TrustLevel* trustLevel2 = &trustLevel)
			{
				HRESULT __result = @this.GetTrustLevel(trustLevel2);
				return __result;
			}
		}
	}
}

namespace Windows.Win32.System.WinRT
{
	[DebuggerDisplay("{Value}")]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	internal unsafe readonly struct HSTRING : IEquatable<HSTRING>
	{
		internal readonly void* Value;

		internal HSTRING(void* value)
		{
			Value = value;
		}

		public static implicit operator void*(HSTRING value) => value.Value;

		public static explicit operator HSTRING(void* value) => new HSTRING(value);

		public static bool operator ==(HSTRING left, HSTRING right) => left.Value == right.Value;

		public static bool operator !=(HSTRING left, HSTRING right) => !(left == right);

		public bool Equals(HSTRING other) => Value == other.Value;

		public override bool Equals(object? obj) => obj is HSTRING other && Equals(other);

		public override int GetHashCode() => unchecked((int)Value);

		public override string ToString() => $"0x{(nuint)Value:x}";

		public static implicit operator nint(HSTRING value) => new IntPtr(value.Value);

		public static explicit operator HSTRING(nint value) => new HSTRING(value.ToPointer());

		public static explicit operator HSTRING(nuint value) => new HSTRING(value.ToPointer());
	}

	[Guid("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90")]
	[SupportedOSPlatform("windows8.0")]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	internal unsafe partial struct IInspectable : IComIID
	{
		private void** lpVtbl;

		internal static readonly Guid IID_Guid = new Guid(0xAF86E2E0u, 0xB12D, 0x4C6A, 0x9C, 0x5A, 0xD7, 0xAA, 0x65, 0x10, 0x1E, 0x90);

		[ComImport]
		[Guid("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[SupportedOSPlatform("windows8.0")]
		internal interface Interface
		{
			[MethodImpl(MethodImplOptions.PreserveSig)]
			unsafe HRESULT GetIids(uint* iidCount, Guid** iids);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			unsafe HRESULT GetRuntimeClassName(HSTRING* className);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			unsafe HRESULT GetTrustLevel(TrustLevel* trustLevel);
		}

		internal unsafe void GetIids(out uint iidCount, out Guid* iids)
		{
			fixed (uint* iidCount2 = &iidCount)
			fixed (Guid** iids2 = &iids)
			{
				this.GetIids(iidCount2, iids2);
			}
		}

#pragma warning disable
		[UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
		private static HRESULT GetIids(IInspectable* pThis, uint* iidCount, Guid** iids)
		{
			try
			{
				HRESULT __hr = ComHelpers.UnwrapCCW<IInspectable, IInspectable.Interface>(pThis, out var __unsafeIface);

				return __hr.Failed ? __hr : __unsafeIface.GetIids(iidCount, iids);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}
#pragma warning restore

#pragma warning disable
		[UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
		private static HRESULT GetRuntimeClassName(IInspectable* pThis, HSTRING* className)
		{
			try
			{
				HRESULT __hr = ComHelpers.UnwrapCCW<IInspectable, IInspectable.Interface>(pThis, out var __unsafeIface);

				return __hr.Failed ? __hr : __unsafeIface.GetRuntimeClassName(className);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}
#pragma warning restore

		internal HRESULT QueryInterface(in Guid riid, out void* ppvObject)
		{
			fixed (void** ppvObject2 = &ppvObject)
			fixed (Guid* riid2 = &riid)
			{
				HRESULT __result = QueryInterface(riid2, ppvObject2);
				return __result;
			}
		}

		internal unsafe void GetTrustLevel(out TrustLevel trustLevel)
		{
			fixed (TrustLevel* trustLevel2 = &trustLevel)
			{
				this.GetTrustLevel(trustLevel2);
			}
		}

#pragma warning disable
		[UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
		private static HRESULT GetTrustLevel(IInspectable* pThis, TrustLevel* trustLevel)
		{
			try
			{
				HRESULT __hr = ComHelpers.UnwrapCCW<IInspectable, IInspectable.Interface>(pThis, out var __unsafeIface);

				return __hr.Failed ? __hr : __unsafeIface.GetTrustLevel(trustLevel);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}
#pragma warning restore

		internal struct Vtbl
		{

			internal delegate* unmanaged[Stdcall]<IInspectable*, Guid*, void**, HRESULT> QueryInterface_1;

			internal delegate* unmanaged[Stdcall]<IInspectable*, uint> AddRef_2;

			internal delegate* unmanaged[Stdcall]<IInspectable*, uint> Release_3;

			internal delegate* unmanaged[Stdcall]<IInspectable*, uint*, Guid**, HRESULT> GetIids_4;

			internal delegate* unmanaged[Stdcall]<IInspectable*, HSTRING*, HRESULT> GetRuntimeClassName_5;

			internal delegate* unmanaged[Stdcall]<IInspectable*, TrustLevel*, HRESULT> GetTrustLevel_6;
		}
	}
}

namespace Windows.Win32.System.Com
{
	[Guid("00000000-0000-0000-C000-000000000046")]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	internal unsafe partial struct IUnknown : IComIID
	{
		private void** lpVtbl;

		internal HRESULT QueryInterface(in Guid riid, out void* ppvObject)
		{
			fixed (void** ppvObject2 = &ppvObject)
			fixed (Guid* riid2 = &riid)
			{
				HRESULT __result = QueryInterface(riid2, ppvObject2);
				return __result;
			}
		}

		internal static readonly Guid IID_Guid = new Guid(0x00000000, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

		internal struct Vtbl
		{
			internal delegate* unmanaged[Stdcall]<IUnknown*, Guid*, void**, HRESULT> QueryInterface_1;

			internal delegate* unmanaged[Stdcall]<IUnknown*, uint> AddRef_2;

			internal delegate* unmanaged[Stdcall]<IUnknown*, uint> Release_3;
		}
	}
}

namespace Windows.Win32.Foundation
{
	[DebuggerDisplay("{Value}")]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	internal unsafe readonly struct HANDLE : IEquatable<HANDLE>
	{
		internal readonly void* Value;

		internal HANDLE(void* value)
		{
			Value = value;
		}

		public static implicit operator void*(HANDLE value) => value.Value;

		public static explicit operator HANDLE(void* value) => new HANDLE(value);

		public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

		public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

		public bool Equals(HANDLE other) => Value == other.Value;

		public override bool Equals(object? obj) => obj is HANDLE other && Equals(other);

		public override int GetHashCode() => unchecked((int)Value);

		public override string ToString() => $"0x{(nuint)Value:x}";

		public static implicit operator nint(HANDLE value) => new IntPtr(value.Value);

		public static explicit operator HANDLE(nint value) => new HANDLE(value.ToPointer());

		public static explicit operator HANDLE(nuint value) => new HANDLE(value.ToPointer());
	}
	[DebuggerDisplay("{DebuggerDisplay}")]
	internal readonly unsafe struct PCWSTR : IEquatable<PCWSTR>
	{
		internal readonly char* Value;

		internal PCWSTR(char* value)
		{
			Value = value;
		}

		public static explicit operator char*(PCWSTR value) => value.Value;

		public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

		public bool Equals(PCWSTR other) => Value == other.Value;

		public override bool Equals(object? obj) => obj is PCWSTR other && Equals(other);

		public override int GetHashCode() => unchecked((int)Value);

		internal int Length
		{
			get
			{
				var p = Value;
				if (p is not null)
				{
					while (*p != '\0') p++;
				}
				return checked((int)(p - Value));
			}
		}

		public override string? ToString() => Value is not null ? new string(Value) : null;

		internal ReadOnlySpan<char> AsSpan() => Value is not null ? new ReadOnlySpan<char>(Value, Length) : default;

		private string DebuggerDisplay => ToString();
	}
}
