/*
 * Creates folders and opens files so that only the current user can reach them, after rejecting
 * any path that runs through a link or other reparse point. On Windows it refuses an existing item
 * owned by another identity and writes a protected ACL with one full-control rule for the user.
 * Elsewhere it applies owner-only Unix modes (0700 for folders, 0600 for files) and reads the mode
 * back to confirm it took. OpenFile runs an optional beforePermissions callback after opening but
 * before permissions are finalized. On any failure it disposes the stream, and deletes the file
 * only if it was opened with CreateNew.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace MelbeFen.Core;
public static class PrivateOwnedStorage{
    const UnixFileMode PrivateDirectory=
        UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute;
    const UnixFileMode PrivateFile=UnixFileMode.UserRead|UnixFileMode.UserWrite;
    public static void EnsureDirectory(string path){
        RequireOrdinaryPath(path);
        if(OperatingSystem.IsWindows())EnsureWindowsDirectory(path);
        else{
            Directory.CreateDirectory(path,PrivateDirectory);
            if(OperatingSystem.IsMacOS())MacPrivateStorageAcl.ClearDirectory(path);
            // The create mode only affects a new folder and is reduced by the umask, so the mode
            // is set and checked again here; this also tightens a folder that already existed.
            File.SetUnixFileMode(path,PrivateDirectory);
            if(File.GetUnixFileMode(path)!=PrivateDirectory)
                throw new IOException("Private application storage permissions could not be enforced.");
        }
    }
    public static FileStream OpenFile(string path,FileMode mode,FileShare share=FileShare.None,
        Action? beforePermissions=null){
        RequireOrdinaryPath(path);
        if(OperatingSystem.IsWindows())return OpenWindowsFile(path,mode,share,beforePermissions);
        var options=new FileStreamOptions{Mode=mode,Access=FileAccess.ReadWrite,
            Share=share,Options=FileOptions.Asynchronous,
            UnixCreateMode=mode==FileMode.Open?null:PrivateFile};
        var stream=new FileStream(path,options);
        // The callback runs before the mode is set and checked, so its exceptions also go through
        // the disposal and cleanup in the catch below.
        try{beforePermissions?.Invoke();
            if(OperatingSystem.IsMacOS())MacPrivateStorageAcl.ClearFile(stream);
            // Going through the open handle changes the file this stream opened, not whatever the
            // path may point to later.
            File.SetUnixFileMode(stream.SafeFileHandle,PrivateFile);
            if(File.GetUnixFileMode(stream.SafeFileHandle)!=PrivateFile)
                throw new IOException("Private application storage permissions could not be enforced.");
            return stream;
        }catch{stream.Dispose();CleanupFailedCreation(path,mode);throw;}
    }
    public static void RequireOrdinaryPath(string path){
        // Walks from the full path up through each parent to the root, where GetDirectoryName
        // returns null, e.g. /a/b/c, /a/b, /a, /. Parts that don't exist yet are skipped, so a
        // path still to be created passes if its existing ancestors are ordinary.
        for(var item=Path.GetFullPath(path);!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item)){
            FileAttributes attributes;
            try{attributes=File.GetAttributes(item);}
            catch(FileNotFoundException){continue;}catch(DirectoryNotFoundException){continue;}
            if((attributes&FileAttributes.ReparsePoint)!=0){
                var macosSystemAlias=OperatingSystem.IsMacOS()&&
                    (item=="/var"||item=="/tmp"||item=="/etc");
                // On macOS, /var, /tmp and /etc are system links; each is allowed only if it
                // resolves exactly to /private plus the same path, e.g. /tmp to /private/tmp.
                if(macosSystemAlias){
                    var target=new DirectoryInfo(item).ResolveLinkTarget(true)?.FullName;
                    if(target=="/private"+item)continue;
                }
                throw new IOException("Linked application storage is not supported. Choose an ordinary local folder.");
            }
        }
    }
    [SupportedOSPlatform("windows")]
    static void EnsureWindowsDirectory(string path){
        var directory=new DirectoryInfo(path);
        using var identity=WindowsIdentity.GetCurrent();
        if(identity.User is null)throw new IOException("Private storage identity is unavailable.");
        // Ownership is checked before the ACL is replaced, so a folder owned by someone else is
        // rejected rather than taken over.
        if(directory.Exists&&!Owns(directory.GetAccessControl().GetOwner(typeof(SecurityIdentifier)),identity))
            throw new UnauthorizedAccessException("Private storage belongs to another identity.");
        var security=CurrentUserDirectorySecurity();
        // Create applies the ACL only when it makes the folder, so SetAccessControl writes it
        // again for a folder that already existed.
        directory.Create(security);directory.SetAccessControl(security);
    }
    [SupportedOSPlatform("windows")]
    internal static DirectorySecurity CurrentUserDirectorySecurity(){
        using var identity=WindowsIdentity.GetCurrent();
        var owner=identity.User??throw new IOException("Private storage identity is unavailable.");
        DirectorySecurity security=new();security.SetOwner(owner);
        // Blocks inheritance and drops inherited rules, leaving the owner's full-control rule as
        // the only entry; its flags pass it on to subfolders and files.
        security.SetAccessRuleProtection(true,false);
        security.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
            PropagationFlags.None,AccessControlType.Allow));
        return security;
    }
    [SupportedOSPlatform("windows")]
    static FileStream OpenWindowsFile(string path,FileMode mode,FileShare share,Action? beforePermissions){
        using var identity=WindowsIdentity.GetCurrent();
        var owner=identity.User??throw new IOException("Private storage identity is unavailable.");
        var file=new FileInfo(path);
        if(file.Exists&&!Owns(file.GetAccessControl().GetOwner(typeof(SecurityIdentifier)),identity))
            throw new UnauthorizedAccessException("Private storage belongs to another identity.");
        FileSecurity security=new();security.SetOwner(owner);
        security.SetAccessRuleProtection(true,false);
        security.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,AccessControlType.Allow));
        var stream=file.Create(mode,FileSystemRights.FullControl,share,4096,FileOptions.Asynchronous,security);
        // The ACL is written again after the callback, since the security passed to Create takes
        // effect only when the file is created.
        try{beforePermissions?.Invoke();stream.SetAccessControl(security);return stream;}
        catch{stream.Dispose();CleanupFailedCreation(path,mode);throw;}
    }
    static void CleanupFailedCreation(string path,FileMode mode){
        // Only CreateNew proves this call made the file, so other modes never delete; failed
        // deletes are swallowed so the original exception is rethrown.
        if(mode!=FileMode.CreateNew)return;
        try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Either the user's SID or the token's default owner SID counts as the owner.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static bool Owns(IdentityReference owner,WindowsIdentity identity)=>identity.User?.Equals(owner)==true||
        identity.Owner?.Equals(owner)==true;
}
