/*
 * Keeps a session token and an optional refresh token as two generic credentials in Windows
 * Credential Manager, calling the advapi32 credential functions directly through P/Invoke. A write
 * copies a secret's UTF-8 bytes into an unmanaged buffer and frees that buffer after CredWrite
 * returns. A read copies the blob out of the memory that CredRead allocates and releases it with
 * CredFree. A missing or empty credential reads as null, a failed write throws, and Clear removes
 * both targets without checking the results.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JalraVo.Services;

/// <summary>
/// Хранит токены сессии в Windows Credential Manager.
/// Из-за ограничения .NET Core мы непосредственно используем advapi32 функции CredWrite, CredRead и CredDelete.
/// </summary>
public static class SessionStore
{
    private const string Target = "RenvoTia.SessionToken";
    private const string RefreshTarget = "RenvoTia.RefreshToken";
    private const uint CredTypeGeneric = 1;
    /// <summary>
    /// Value 2 keeps the credential across later logon sessions on this computer, not just the
    /// current session.
    /// </summary>
    private const uint CredPersistLocalMachine = 2;

    /// <summary>
    /// The field order and types follow the native CREDENTIALW layout, and the Unicode charset
    /// marshals the string fields as wide strings, so PtrToStructure and CredWrite agree with the
    /// API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(
        [In] ref NativeCredential credential,
        [In] uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(
        string target,
        uint type,
        uint flags,
        out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(
        string target,
        uint type,
        uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint credential);

    public static void Save(string token, string? refreshToken = null)
    {
        // The session token is always written, while a blank refresh token leaves any refresh
        // token already stored untouched.
        WriteCredential(Target, token);
        if (!string.IsNullOrWhiteSpace(refreshToken))
            WriteCredential(RefreshTarget, refreshToken);
    }

    public static void SaveRefresh(string refreshToken)
    {
        if (!string.IsNullOrWhiteSpace(refreshToken))
            WriteCredential(RefreshTarget, refreshToken);
    }

    private static void WriteCredential(string targetName, string secret)
    {
        // An empty secret produces a zero-size blob, which ReadCredential later reports as null.
        var bytes = Encoding.UTF8.GetBytes(secret);
        var cred = new NativeCredential
        {
            Type = CredTypeGeneric,
            TargetName = targetName,
            CredentialBlobSize = (uint)bytes.Length,
            CredentialBlob = Marshal.AllocCoTaskMem(bytes.Length),
            Persist = CredPersistLocalMachine,
            UserName = Environment.UserName
        };
        try
        {
            Marshal.Copy(bytes, 0, cred.CredentialBlob, bytes.Length);
            if (!CredWrite(ref cred, 0))
                throw new InvalidOperationException($"Не удалось сохранить сессию: {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            // Runs even when Marshal.Copy or CredWrite throws, so the unmanaged buffer is not
            // leaked on the error path.
            Marshal.FreeCoTaskMem(cred.CredentialBlob);
        }
    }

    public static string? Load()
    {
        return ReadCredential(Target);
    }

    public static string? LoadRefresh()
    {
        return ReadCredential(RefreshTarget);
    }

    private static string? ReadCredential(string targetName)
    {
        // A false return, for example when no credential exists under this target, yields null
        // without examining the error code.
        if (!CredRead(targetName, CredTypeGeneric, 0, out var credPtr))
            return null;

        try
        {
            var cred = Marshal.PtrToStructure<NativeCredential>(credPtr);
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0)
                return null;

            var buffer = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer);
        }
        finally
        {
            // The structure and blob belong to CredRead's allocation, so they are released only
            // after the bytes have been copied into managed memory.
            CredFree(credPtr);
        }
    }

    public static void Clear()
    {
        // The results are ignored, so clearing a credential that is already absent is not treated
        // as an error.
        CredDelete(Target, CredTypeGeneric, 0);
        CredDelete(RefreshTarget, CredTypeGeneric, 0);
    }
}
