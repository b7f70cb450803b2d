/*
 * Stores, reads and deletes one beta key per repository as a generic Windows credential through
 * the advapi32 credential functions, under a target name built from the repository. Read returns
 * null when no credential exists, and Clear treats a missing one as already deleted; any other
 * Win32 failure becomes a Win32Exception. The key is kept as UTF-16, so its byte size is twice its
 * character count.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Elterix.Launcher;

// The beta key, one generic credential per repository in the Windows Credential Manager.
internal static class Credentials
{
    private const uint Generic = 1, PersistLocalMachine = 2;
    private const int NotFound = 1168;

    /// <summary>
    /// Field order and types follow the native credential layout that PtrToStructure and CredWrite
    /// read field by field, so reordering or retyping a field breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags, Type;
        public string TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist, AttributeCount;
        public IntPtr Attributes, TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    private static string Target(string repository) => "ElteRix Launcher beta key: " + repository;

    internal static string? Read(string repository)
    {
        if (!CredRead(Target(repository), Generic, 0, out var handle))
            return Marshal.GetLastWin32Error() == NotFound ? null : throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(handle);
            // The blob size is in bytes and the key was written as UTF-16, so halving gives the
            // character count; for example, a 40-byte blob yields a 20-character key.
            return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally { CredFree(handle); }
    }

    internal static void Save(string repository, string key)
    {
        var blob = Marshal.StringToCoTaskMemUni(key);
        try
        {
            var credential = new Credential { Type = Generic, TargetName = Target(repository), CredentialBlobSize = (uint)key.Length * 2, CredentialBlob = blob, Persist = PersistLocalMachine };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    internal static void Clear(string repository)
    {
        if (!CredDelete(Target(repository), Generic, 0) && Marshal.GetLastWin32Error() != NotFound)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
