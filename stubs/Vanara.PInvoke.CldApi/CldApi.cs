// A stand-in for the Vanara.PInvoke.CldApi binding, which NuGet does not serve here. It holds
// only the members VirtualDriveService calls: imports of cldapi.dll laid out after the Windows
// SDK's cfapi.h. It is only ever called on Windows (VirtualDriveService.EnsureAsync returns its
// message first elsewhere).
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke;

public static class CldApi
{
    private const string Lib = "cldapi.dll";

    [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfRegisterSyncRoot(string SyncRootPath, [In] ref CF_SYNC_REGISTRATION Registration,
        ref CF_SYNC_POLICIES Policies, CF_REGISTER_FLAGS RegisterFlags);

    [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfConnectSyncRoot(string SyncRootPath, CF_CALLBACK_REGISTRATION[] CallbackTable,
        IntPtr CallbackContext, CF_CONNECT_FLAGS ConnectFlags, out CF_CONNECTION_KEY ConnectionKey);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey);

    [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfCreatePlaceholders(string BaseDirectoryPath, [In, Out] CF_PLACEHOLDER_CREATE_INFO[] PlaceholderArray,
        uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags, out uint EntriesProcessed);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfExecute(ref CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams);

    [DllImport(Lib, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfOpenFileWithOplock(string FilePath, CF_OPEN_FILE_FLAGS Flags, out SafeHCFFILE ProtectedHandle);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfHydratePlaceholder(HFILE FileHandle, long StartingOffset, long Length,
        CF_HYDRATE_FLAGS HydrateFlags, IntPtr Overlapped);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern HRESULT CfSetPinState(HFILE FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags, IntPtr Overlapped);

    /// <summary>
    /// Private in this stub and reached only through SafeHCFFILE.ReleaseHandle, whereas Vanara
    /// exposes CfCloseHandle as a public member taking an HFILE.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    private static extern void CfCloseHandle(IntPtr FileHandle);

    public delegate void CF_CALLBACK(in CF_CALLBACK_INFO CallbackInfo, in CF_CALLBACK_PARAMETERS CallbackParameters);

    /// <summary>
    /// This enum and the ones after it carry only the one or two values the service passes or
    /// compares, where Vanara lists every value cfapi.h defines; any other number still casts to
    /// these types and passes through to cldapi.dll unchanged.
    /// </summary>
    public enum CF_CALLBACK_TYPE : uint
    {
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_NONE = 0xffffffff,
    }

    public enum CF_CONNECT_FLAGS : uint
    {
        CF_CONNECT_FLAG_NONE = 0,
    }

    public enum CF_CREATE_FLAGS : uint
    {
        CF_CREATE_FLAG_NONE = 0,
    }

    public enum CF_HARDLINK_POLICY : uint
    {
        CF_HARDLINK_POLICY_NONE = 0,
    }

    public enum CF_HYDRATE_FLAGS : uint
    {
        CF_HYDRATE_FLAG_NONE = 0,
    }

    public enum CF_HYDRATION_POLICY_MODIFIER : ushort
    {
        CF_HYDRATION_POLICY_MODIFIER_NONE = 0,
    }

    public enum CF_HYDRATION_POLICY_PRIMARY : ushort
    {
        CF_HYDRATION_POLICY_PROGRESSIVE = 1,
    }

    public enum CF_INSYNC_POLICY : uint
    {
        CF_INSYNC_POLICY_NONE = 0,
    }

    public enum CF_OPEN_FILE_FLAGS : uint
    {
        CF_OPEN_FILE_FLAG_NONE = 0,
    }

    public enum CF_OPERATION_TRANSFER_DATA_FLAGS : uint
    {
        CF_OPERATION_TRANSFER_DATA_FLAG_NONE = 0,
    }

    public enum CF_OPERATION_TYPE : uint
    {
        CF_OPERATION_TYPE_TRANSFER_DATA = 0,
    }

    public enum CF_PIN_STATE : uint
    {
        CF_PIN_STATE_PINNED = 1,
    }

    public enum CF_PLACEHOLDER_CREATE_FLAGS : uint
    {
        CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 2,
    }

    public enum CF_POPULATION_POLICY_MODIFIER : ushort
    {
        CF_POPULATION_POLICY_MODIFIER_NONE = 0,
    }

    public enum CF_POPULATION_POLICY_PRIMARY : ushort
    {
        CF_POPULATION_POLICY_PARTIAL = 0,
    }

    public enum CF_REGISTER_FLAGS : uint
    {
        CF_REGISTER_FLAG_NONE = 0,
    }

    public enum CF_SET_PIN_FLAGS : uint
    {
        CF_SET_PIN_FLAG_NONE = 0,
    }

    public struct CF_CONNECTION_KEY
    {
        public long Internal;
    }

    public struct CF_TRANSFER_KEY
    {
        public long Internal;
    }

    public struct CF_REQUEST_KEY
    {
        public long Internal;
    }

    public struct CF_CALLBACK_REGISTRATION
    {
        public static readonly CF_CALLBACK_REGISTRATION CF_CALLBACK_REGISTRATION_END = new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE };

        public CF_CALLBACK_TYPE Type;
        public CF_CALLBACK? Callback;
    }

    public struct CF_CALLBACK_INFO
    {
        public uint StructSize;
        public CF_CONNECTION_KEY ConnectionKey;
        public IntPtr CallbackContext;
        public IntPtr VolumeGuidName;
        public IntPtr VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public IntPtr NormalizedPath;
        public CF_TRANSFER_KEY TransferKey;
        public byte PriorityHint;
        public IntPtr CorrelationVector;
        public IntPtr ProcessInfo;
        public CF_REQUEST_KEY RequestKey;
    }

    // Only the FetchData arm of the union is read; the union starts on an 8-byte boundary.
    [StructLayout(LayoutKind.Explicit)]
    public struct CF_CALLBACK_PARAMETERS
    {
        [FieldOffset(0)]
        public uint ParamSize;
        [FieldOffset(8)]
        public FETCHDATA FetchData;

        public struct FETCHDATA
        {
            public uint Flags;
            public long RequiredFileOffset;
            public long RequiredLength;
        }
    }

    public struct CF_OPERATION_INFO
    {
        public uint StructSize;
        public CF_OPERATION_TYPE Type;
        public CF_CONNECTION_KEY ConnectionKey;
        public CF_TRANSFER_KEY TransferKey;
        public IntPtr CorrelationVector;
        public IntPtr SyncStatus;
        public CF_REQUEST_KEY RequestKey;
    }

    // Only the TransferData arm of the union; ParamSize covers it as CF_SIZE_OF_OP_PARAM does.
    [StructLayout(LayoutKind.Explicit)]
    public struct CF_OPERATION_PARAMETERS
    {
        [FieldOffset(0)]
        public uint ParamSize;
        [FieldOffset(8)]
        public TRANSFERDATA TransferData;

        public static CF_OPERATION_PARAMETERS Create(TRANSFERDATA transferData) =>
            new() { ParamSize = (uint)Marshal.SizeOf<CF_OPERATION_PARAMETERS>(), TransferData = transferData };

        public struct TRANSFERDATA
        {
            public CF_OPERATION_TRANSFER_DATA_FLAGS Flags;
            public NTStatus CompletionStatus;
            public IntPtr Buffer;
            public long Offset;
            public long Length;
        }
    }

    public struct CF_FS_METADATA
    {
        public Kernel32.FILE_BASIC_INFO BasicInfo;
        public long FileSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        public string RelativeFileName;
        public CF_FS_METADATA FsMetadata;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public CF_PLACEHOLDER_CREATE_FLAGS Flags;
        public HRESULT Result;
        public long CreateUsn;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_SYNC_REGISTRATION
    {
        public uint StructSize;
        public string ProviderName;
        public string ProviderVersion;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public Guid ProviderId;
    }

    public struct CF_HYDRATION_POLICY
    {
        public CF_HYDRATION_POLICY_PRIMARY Primary;
        public CF_HYDRATION_POLICY_MODIFIER Modifier;
    }

    public struct CF_POPULATION_POLICY
    {
        public CF_POPULATION_POLICY_PRIMARY Primary;
        public CF_POPULATION_POLICY_MODIFIER Modifier;
    }

    public struct CF_SYNC_POLICIES
    {
        public uint StructSize;
        public CF_HYDRATION_POLICY Hydration;
        public CF_POPULATION_POLICY Population;
        public CF_INSYNC_POLICY InSync;
        public CF_HARDLINK_POLICY HardLink;
        public uint PlaceholderManagement;
    }

    public sealed class SafeHCFFILE : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeHCFFILE() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            CfCloseHandle(handle);
            return true;
        }
    }
}
