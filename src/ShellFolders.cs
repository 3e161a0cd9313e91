using System;
using System.IO;
using System.Runtime.InteropServices;

// The Windows Common Item Dialog in folder mode. Only IFileDialog is declared: every member Pick
// calls is on it, so IFileOpenDialog's own members are never needed.
internal static class ShellFolders{
    const uint PickFolders=0x20,ForceFileSystem=0x40;
    const uint FileSystemPath=0x80058000;
    // HRESULT_FROM_WIN32(ERROR_CANCELLED): what Show returns when the person closes the dialog.
    const int Cancelled=unchecked((int)0x800704C7);

    public static string Pick(IntPtr owner,string title,string okButtonLabel,string initialFolder){
        var dialog=(IFileDialog)new FileOpenDialog();
        IShellItem start=null,result=null;
        try{
            // The dialog's own options are kept; folder mode is added on top.
            dialog.SetOptions(dialog.GetOptions()|PickFolders|ForceFileSystem);
            dialog.SetTitle(title);
            dialog.SetOkButtonLabel(okButtonLabel);
            if(!string.IsNullOrEmpty(initialFolder)&&Directory.Exists(initialFolder)){
                start=SHCreateItemFromParsingName(initialFolder,IntPtr.Zero,typeof(IShellItem).GUID);
                dialog.SetFolder(start);
            }
            var hr=dialog.Show(owner);
            if(hr==Cancelled)return null;
            // Thrown as COMException itself, since the caller catches only that type.
            if(hr<0)throw new COMException(null,hr);
            result=dialog.GetResult();
            var path=result.GetDisplayName(FileSystemPath);
            try{return Marshal.PtrToStringUni(path);}
            finally{Marshal.FreeCoTaskMem(path);}
        }finally{
            if(result!=null)Marshal.ReleaseComObject(result);
            if(start!=null)Marshal.ReleaseComObject(start);
            Marshal.ReleaseComObject(dialog);
        }
    }

    [DllImport("shell32.dll",CharSet=CharSet.Unicode,PreserveSig=false)]
    [return:MarshalAs(UnmanagedType.Interface)]
    static extern IShellItem SHCreateItemFromParsingName(string path,IntPtr bindContext,[MarshalAs(UnmanagedType.LPStruct)]Guid interfaceId);

    [ComImport,Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    class FileOpenDialog{}

    // Declared in vtable order up to GetResult; the members before it that Pick doesn't call only
    // hold their slots.
    [ComImport,Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileDialog{
        [PreserveSig]int Show(IntPtr owner);
        void SetFileTypes(uint count,IntPtr filterSpecs);
        void SetFileTypeIndex(uint index);
        uint GetFileTypeIndex();
        uint Advise(IntPtr events);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        uint GetOptions();
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        IShellItem GetFolder();
        IShellItem GetCurrentSelection();
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)]string name);
        IntPtr GetFileName();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)]string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)]string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)]string label);
        IShellItem GetResult();
    }

    [ComImport,Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem{
        IntPtr BindToHandler(IntPtr bindContext,ref Guid handler,ref Guid interfaceId);
        IShellItem GetParent();
        IntPtr GetDisplayName(uint form);
    }
}
