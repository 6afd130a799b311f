/*
 * Keeps the pairing state in one file, encrypted with DPAPI at machine scope so that any account
 * on this PC can decrypt it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DorteRix.Kid;
public static class Store
{
    public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DorteRixKidPrototype");
    static string FileName=>Path.Combine(Root,"enrollment.bin");
    /// <summary>
    /// A missing file gives a fresh state, while a file that deserializes to null throws.
    /// </summary>
    public static SavedState Load()=>File.Exists(FileName)?JsonSerializer.Deserialize<SavedState>(ProtectedData.Unprotect(File.ReadAllBytes(FileName),null,DataProtectionScope.LocalMachine))??throw new InvalidOperationException("Cannot read pairing."):new();
    public static void Save(SavedState state)
    {
        // Save never creates the folder.
        if(!Directory.Exists(Root))throw new InvalidOperationException("Run Install.ps1 first.");
        var protectedBytes=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state),null,DataProtectionScope.LocalMachine);
        // Writing to a temporary file and then moving it over the old one leaves the previous file
        // intact if the write fails.
        File.WriteAllBytes(FileName+".tmp",protectedBytes);File.Move(FileName+".tmp",FileName,true);
    }
    public static void Forget(){if(File.Exists(FileName))File.Delete(FileName);}
}
