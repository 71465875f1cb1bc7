using System.Runtime.InteropServices;
using SelveFen.Core.Abstractions;

namespace SelveFen.Platform.Windows;

/// <summary>
/// Authenticode through WinVerifyTrust (generic verify v2, no UI, no revocation check). A trusted
/// signature is Valid; an unsigned file or a bad or untrusted signature is NotValid; when the
/// check itself cannot run (no wintrust.dll, a file type no provider knows) the answer is Unknown.
/// </summary>
public sealed class WinTrustAuthenticodeChecker : IAuthenticodeChecker
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private static readonly IntPtr NoWindow = new(-1);
    private const uint UiNone = 2;          // WTD_UI_NONE
    private const uint RevokeNone = 0;      // WTD_REVOKE_NONE
    private const uint ChoiceFile = 1;      // WTD_CHOICE_FILE
    private const uint StateActionIgnore = 0;
    private const int ProviderUnknown = unchecked((int)0x800B0001);    // TRUST_E_PROVIDER_UNKNOWN
    private const int ActionUnknown = unchecked((int)0x800B0002);      // TRUST_E_ACTION_UNKNOWN
    private const int SubjectFormUnknown = unchecked((int)0x800B0003); // TRUST_E_SUBJECT_FORM_UNKNOWN

    public AuthenticodeStatus Check(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = Path.GetFullPath(filePath),
        };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeNone,
                dwUnionChoice = ChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = StateActionIgnore,
            };
            var result = WinVerifyTrust(NoWindow, GenericVerifyV2, ref data);
            if (result == 0) return AuthenticodeStatus.Valid;
            return result is ProviderUnknown or ActionUnknown or SubjectFormUnknown
                ? AuthenticodeStatus.Unknown
                : AuthenticodeStatus.NotValid;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or NotSupportedException)
        {
            return AuthenticodeStatus.Unknown;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
