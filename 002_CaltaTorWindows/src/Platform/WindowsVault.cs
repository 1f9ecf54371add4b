/*
 * Stores named values as JSON encrypted with Windows DPAPI, one file per name, under a local
 * app-data folder unless another folder is given. Read, Write and Delete share one lock. Each file
 * name is the SHA-256 hex of the value's name, so the names themselves do not appear on disk.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;
public sealed class WindowsVault:IVault
{
    readonly string root;
    public WindowsVault(string? folder=null)
    {root=folder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CaltaTor.Windows","vault");Directory.CreateDirectory(root);}
    readonly object gate=new();
    string FileOf(string key)=>Path.Combine(root,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))+".dat");
    [StructLayout(LayoutKind.Sequential)]struct Blob{public int Length;public IntPtr Data;}
    [DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool CryptProtectData(ref Blob input,string? description,IntPtr entropy,IntPtr reserved,IntPtr prompt,uint flags,out Blob output);
    [DllImport("crypt32.dll",SetLastError=true)] static extern bool CryptUnprotectData(ref Blob input,IntPtr description,IntPtr entropy,IntPtr reserved,IntPtr prompt,uint flags,out Blob output);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr p);
    static byte[] Transform(byte[] bytes,bool protect)
    {
        // The input copy lives in unmanaged memory so it can be wiped before it is freed; DPAPI's
        // output must be released with LocalFree.
        var input=new Blob{Length=bytes.Length,Data=Marshal.AllocHGlobal(bytes.Length)};var output=new Blob();
        try
        {
            Marshal.Copy(bytes,0,input.Data,bytes.Length);
            // Flag 1 forbids any DPAPI prompt; without the machine flag, the data is bound to the
            // current Windows user.
            if(!(protect?CryptProtectData(ref input,null,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,1,out output):CryptUnprotectData(ref input,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,1,out output)))
                throw new CryptographicException("Windows не смогла открыть защищённое хранилище.");
            var result=new byte[output.Length];Marshal.Copy(output.Data,result,0,result.Length);return result;
        }
        finally
        {for(int i=0;i<input.Length;i++)Marshal.WriteByte(input.Data,i,0);Marshal.FreeHGlobal(input.Data);if(output.Data!=IntPtr.Zero)LocalFree(output.Data);}
    }
    /// <summary>
    /// A missing file yields default, so callers treat an absent name as empty; the decrypted JSON
    /// is zeroed after parsing.
    /// </summary>
    public T? Read<T>(string name){lock(gate){var path=FileOf(name);if(!File.Exists(path))return default;var bytes=Transform(File.ReadAllBytes(path),false);try{return JsonSerializer.Deserialize<T>(bytes);}finally{CryptographicOperations.ZeroMemory(bytes);}}}
    /// <summary>
    /// Writing to a temporary file and then moving it over the old one means a failed write leaves
    /// the previous value readable.
    /// </summary>
    public void Write<T>(string name,T value){lock(gate){var path=FileOf(name);var bytes=JsonSerializer.SerializeToUtf8Bytes(value);try{var temp=path+".tmp";File.WriteAllBytes(temp,Transform(bytes,true));File.Move(temp,path,true);}finally{CryptographicOperations.ZeroMemory(bytes);}}}
    public void Delete(string name){lock(gate)File.Delete(FileOf(name));}
}
