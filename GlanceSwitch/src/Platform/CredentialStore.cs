using System.Runtime.InteropServices;
using GlanceSwitch.Core.Licensing;

namespace GlanceSwitch.Platform;

/// <summary>Secrets in Windows Credential Manager, as generic credentials of this user, stored as
/// UTF-16 so any text round-trips.</summary>
internal sealed class CredentialStore : ISecretStore
{
    private static string Target(string name) => "Glance Switch/" + name;

    public string? Get(string name)
    {
        if (!Native.CredRead(Target(name), Native.CRED_TYPE_GENERIC, 0, out var found)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Native.CREDENTIAL>(found);
            return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally { Native.CredFree(found); }
    }

    public void Set(string name, string value)
    {
        var blob = Marshal.StringToCoTaskMemUni(value);
        try
        {
            var credential = new Native.CREDENTIAL
            {
                Type = Native.CRED_TYPE_GENERIC,
                TargetName = Target(name),
                UserName = Environment.UserName,
                CredentialBlob = blob,
                CredentialBlobSize = (uint)(value.Length * 2),
                Persist = Native.CRED_PERSIST_LOCAL_MACHINE,
            };
            if (!Native.CredWrite(ref credential, 0))
                throw new InvalidOperationException($"Credential Manager refused to store {name} (error {Marshal.GetLastWin32Error()})");
        }
        finally { Marshal.FreeCoTaskMem(blob); }
    }

    public void Delete(string name) => Native.CredDelete(Target(name), Native.CRED_TYPE_GENERIC, 0);
}
