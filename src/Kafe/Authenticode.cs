/*
 * Asks the Windows WinVerifyTrust API whether a file's Authenticode signature digest no longer
 * matches its contents. The file path is marshalled into unmanaged memory as WINTRUST_FILE_INFO
 * and referenced from WINTRUST_DATA. The file is verified with no UI and no revocation checks, and
 * the verifier state is closed afterwards. Only TRUST_E_BAD_DIGEST counts as damage, so unsigned
 * files, untrusted signers and any other failure all return false.
 */
using System.Runtime.InteropServices;

namespace Kafe;

// 서명된 파일의 서명 검사 (WinVerifyTrust). 디지털 서명의 다이제스트가 맞지 않을 때만 손상으로 본다.
public static class Authenticode
{
    const uint TRUST_E_BAD_DIGEST = 0x80096010;
    const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1, WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2;
    static readonly Guid _actionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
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

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    public static bool isBadDigest(string path)
    {
        // Off Windows there is no wintrust.dll, so no file is ever reported as damaged.
        if (!OperatingSystem.IsWindows()) return false;

        var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        // WINTRUST_DATA holds only a pointer to the file info, so that info must live in unmanaged
        // memory until both calls finish.
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            var action = _actionGenericVerifyV2;
            uint result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The second call, with the close action, releases the state that the verify call left
            // in hWVTStateData. Its result is ignored.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == TRUST_E_BAD_DIGEST;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
            // made, before the block itself is freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }
}
