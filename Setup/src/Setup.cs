/*
 * Installs or removes a Word COM add-in for the current Windows user, writing under
 * HKEY_CURRENT_USER in the 64-bit and 32-bit registry views on a 64-bit OS, or only the 32-bit
 * view otherwise. Main gets the action either from a single --install or --uninstall argument,
 * which runs with no dialogs, or from the dialog built by ChooseAction. Installing extracts the
 * embedded AddIn resource through InstallFile, and then Register points the COM class, ProgId and
 * Word add-in keys at that file. Uninstalling deletes the same key trees. A named mutex keeps two
 * runs from overlapping, and DescribeWord and InstallationStatus only read state to report it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WordEquationTools {
    internal static class Setup {
        const string ProgId = "WordEquationTools.Connect";
        const string Clsid = "{846B61EB-DF9D-4E60-BDB9-4D57AF1B4E18}";
        const string ClassName="WordEquationTools.Connect";
        /// <summary>
        /// Per-user COM paths that both Register and Unregister build on, so a change here moves
        /// installing and removing together.
        /// </summary>
        const string ComClass=@"Software\Classes\CLSID\"+Clsid;
        const string ComProgram=@"Software\Classes\"+ProgId;
        /// <summary>
        /// Key where Word looks for this user's add-ins; its LoadBehavior value controls loading at
        /// startup.
        /// </summary>
        const string WordRegistration=@"Software\Microsoft\Office\Word\Addins\"+ProgId;
        const string WordAppPath=@"Software\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe";
        [STAThread]
        static int Main(string[] args) {
            // Silent mode needs exactly one recognised switch. Any other non-empty argument list
            // returns exit code 2 before any UI or registry work; 0 means done or cancelled and 1
            // means failed.
            bool silent=args.Length==1&&(args[0]=="--install"||args[0]=="--uninstall");
            if(args.Length>0&&!silent)return 2;
            bool removing=silent&&args[0]=="--uninstall";
            Application.EnableVisualStyles();
            try{
                if(!silent){
                    // The dialog's Yes button means install and No means uninstall; Cancel returns
                    // 0 and changes nothing.
                    DialogResult result=ChooseAction();
                    if(result==DialogResult.Cancel)return 0;
                    removing=result==DialogResult.No;
                }
                using(Mutex once=new Mutex(false,@"Local\WordEquationToolsSetup")){
                    bool acquired;
                    // A wait that throws AbandonedMutexException still gives this thread
                    // ownership, so it counts as acquired and the ReleaseMutex in the finally
                    // stays valid. Without the mutex after 5 seconds, the run fails with exit code
                    // 1.
                    try{acquired=once.WaitOne(5000);}catch(AbandonedMutexException){acquired=true;}
                    if(!acquired)throw new InvalidOperationException("另一个安装程序正在运行。");
                    try{
                        // The file is extracted and checked once, before the loop, so both views
                        // register the same path. Removal needs no file.
                        string library=removing?null:InstallFile();
                        // Views are written in turn. If the second one fails, the first stays
                        // written and the catch returns 1.
                        foreach(RegistryView view in Views())
                            using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,view)){
                                if(removing)Unregister(root);
                                else Register(root,library);
                            }
                    }finally{once.ReleaseMutex();}
                }
                if(!silent)MessageBox.Show((removing?"已卸载当前 Windows 账户的插件。请重新打开 Word。":"已安装到当前 Windows 账户。"+Environment.NewLine+DescribeWord()+Environment.NewLine+"保存并退出所有 Word 窗口，再打开 Word，顶部会显示「公式排版」。"),"Word 公式排版插件",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return 0;
            }catch(Exception ex){
                if(!silent)MessageBox.Show("设置未完成。\n"+ex.Message,"Word 公式排版插件",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return 1;
            }
        }
        static RegistryView[] Views() {
            return Environment.Is64BitOperatingSystem?new[]{RegistryView.Registry64,RegistryView.Registry32}:new[]{RegistryView.Registry32};
        }
        /// <summary>
        /// The install, uninstall and close buttons close the form with Yes, No and Cancel. The
        /// status button has no DialogResult, so it leaves the form open and shows
        /// InstallationStatus over it. Enter and Esc map to install and close.
        /// </summary>
        static DialogResult ChooseAction() {
            using(Form form=new Form()) using(var font=new Font("Microsoft YaHei UI",10F)) {
                form.Text="Word 公式排版插件";
                form.Font=font;
                form.StartPosition=FormStartPosition.CenterScreen;
                form.AutoScaleMode=AutoScaleMode.Font;
                form.FormBorderStyle=FormBorderStyle.FixedDialog;
                form.MinimizeBox=false;form.MaximizeBox=false;
                form.AutoSize=true;form.AutoSizeMode=AutoSizeMode.GrowAndShrink;
                var layout=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16)};
                layout.Controls.Add(new Label{AutoSize=true,Text=DescribeWord()+Environment.NewLine+"请使用日常打开 Word 的 Windows 账户安装。",Margin=new Padding(3,4,3,14)});
                var actions=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=Padding.Empty};
                var install=new Button{Text="安装",AutoSize=true,DialogResult=DialogResult.Yes};
                var uninstall=new Button{Text="卸载",AutoSize=true,DialogResult=DialogResult.No};
                var status=new Button{Text="安装状态",AutoSize=true};
                var cancel=new Button{Text="关闭",AutoSize=true,DialogResult=DialogResult.Cancel};
                status.Click+=(sender,args)=>MessageBox.Show(form,InstallationStatus(),"安装状态",MessageBoxButtons.OK,MessageBoxIcon.Information);
                actions.Controls.AddRange(new Control[]{install,uninstall,status,cancel});
                layout.Controls.Add(actions);
                form.Controls.Add(layout);form.AcceptButton=install;form.CancelButton=cancel;
                return form.ShowDialog();
            }
        }
        /// <summary>
        /// Finds Winword.exe through App Paths, trying the user hive and then the machine hive in
        /// each view, and reads the first executable whose PE header parses. If none parses, it
        /// falls back to the Click-to-Run Platform value, and after that to a hint for checking by
        /// hand.
        /// </summary>
        static string DescribeWord() {
            foreach(RegistryHive hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
                foreach(RegistryView view in Views())
                    using(RegistryKey root=RegistryKey.OpenBaseKey(hive,view))
                    using(RegistryKey path=root.OpenSubKey(WordAppPath)){
                        // The executable path is the key's default value. A missing key or a
                        // non-string value gives null, which ReadWordBitness rejects.
                        string executable=path==null?null:path.GetValue("") as string;
                        string bitness=ReadWordBitness(executable);
                        if(bitness!=null)return "检测到桌面版 Word（"+bitness+"）。";
                    }
            foreach(RegistryView view in Views())
                using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))
                using(RegistryKey office=root.OpenSubKey(@"Software\Microsoft\Office\ClickToRun\Configuration")){
                    string platform=office==null?null:office.GetValue("Platform") as string;
                    if(platform=="x86"||platform=="x64")
                        return "Office 安装记录显示为 "+(platform=="x86"?"32 位":"64 位")+"。";
                }
            return "未能自动识别桌面版 Word。可在 Word 的「文件 → 账户 → 关于 Word」确认。";
        }
        /// <summary>
        /// Parses the PE header. It checks the MZ signature, follows the 32-bit offset stored at
        /// byte 60 to the PE signature, and maps the 16-bit machine field right after it to a
        /// label. A missing, locked or unrecognised file gives null instead of an exception.
        /// </summary>
        static string ReadWordBitness(string path) {
            if(String.IsNullOrWhiteSpace(path))return null;
            // App Paths values can be quoted, so spaces and quotes are removed before File.Exists.
            path=path.Trim().Trim('"');
            if(!File.Exists(path))return null;
            try{
                using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
                using(var reader=new BinaryReader(stream)){
                    // 64 bytes is the smallest length that still holds the offset field at byte
                    // 60.
                    if(stream.Length<64||reader.ReadUInt16()!=0x5A4D)return null;
                    stream.Position=60;int peOffset=reader.ReadInt32();
                    // The offset must lie past the DOS header and leave 6 bytes for the signature
                    // and machine field. For a 1000-byte file, offsets 64 through 994 pass.
                    if(peOffset<64||peOffset>stream.Length-6)return null;
                    stream.Position=peOffset;
                    if(reader.ReadUInt32()!=0x00004550)return null;
                    switch(reader.ReadUInt16()){
                    case 0x014C:return "32 位";
                    case 0x8664:return "64 位";
                    case 0xAA64:return "ARM64";
                    default:return null;}
                }
            }catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}
        }
        /// <summary>
        /// A view counts as complete only when the Word add-in key exists and CodeBase parses as an
        /// absolute file URI to an existing file. LoadBehavior 3 then reads as loading at startup,
        /// and any other value as registered but possibly disabled.
        /// </summary>
        static string InstallationStatus() {
            var text=new StringBuilder(DescribeWord()).AppendLine();
            foreach(RegistryView view in Views()){
                using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,view))
                using(RegistryKey add=root.OpenSubKey(WordRegistration))
                using(RegistryKey com=root.OpenSubKey(ComClass+@"\InprocServer32")){
                    string codeBase=com==null?null:com.GetValue("CodeBase") as string;
                    // TryCreate fails on a null CodeBase, so a missing COM key falls into the
                    // incomplete branch.
                    Uri uri;bool present=Uri.TryCreate(codeBase,UriKind.Absolute,out uri)&&uri.IsFile&&File.Exists(uri.LocalPath);
                    text.Append(view==RegistryView.Registry32?"32 位：":"64 位：");
                    if(add==null||!present)text.AppendLine("当前账户的安装记录不完整，请点「安装」。");
                    else if(Object.Equals(add.GetValue("LoadBehavior"),3))text.AppendLine("注册完整，已设为启动时加载。");
                    else text.AppendLine("已注册。请在 Word 的「文件 → 选项 → 加载项」查看是否停用。");
                }
            }
            text.Append("Word 的实际加载结果可在「文件 → 选项 → 加载项」查看。");
            return text.ToString();
        }
        /// <summary>
        /// Copies the AddIn resource to
        /// LocalApplicationData\WordEquationTools\&lt;hash&gt;\WordEquationTools.dll and returns
        /// that path. Because the folder is named by the content hash, a changed payload gets a new
        /// folder, while an identical one reuses the file already there.
        /// </summary>
        static string InstallFile() {
            byte[] embedded;
            using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("AddIn")){
                using(MemoryStream copy=new MemoryStream()){
                    if(source==null)throw new InvalidDataException("安装包缺少插件。");
                    source.CopyTo(copy);embedded=copy.ToArray();
                }
            }
            // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes leaves
            // 64 characters, which are compared ordinally further down.
            string hash;using(SHA256 sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(embedded)).Replace("-","");
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WordEquationTools",hash);
            Directory.CreateDirectory(folder);
            string destination=Path.Combine(folder,"WordEquationTools.dll");
            if(!File.Exists(destination)){
                string temporary=Path.Combine(folder,Guid.NewGuid().ToString("N")+".tmp");
                // The bytes go to a random temp name and are then moved, so the destination only
                // ever appears fully written. The finally removes the temp file if the write or
                // the move failed.
                try{File.WriteAllBytes(temporary,embedded);File.Move(temporary,destination);}finally{if(File.Exists(temporary))File.Delete(temporary);}
            }
            // The file on disk is hashed again, whether it was just written or already there, so a
            // differing file at that path throws instead of being registered.
            string installed;using(SHA256 sha=SHA256.Create())using(var file=File.OpenRead(destination))installed=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","");
            if(!String.Equals(installed,hash,StringComparison.Ordinal))throw new InvalidDataException("本机插件文件与安装包不一致。");
            return destination;
        }
        static void Register(RegistryKey root,string library) {
            // Reads the identity from the file's metadata without loading the assembly, and
            // rejects any other simple name.
            AssemblyName assembly=AssemblyName.GetAssemblyName(library);
            if(!String.Equals(assembly.Name,"WordEquationTools",StringComparison.Ordinal))throw new InvalidDataException("插件标识不匹配。");
            using(RegistryKey com=root.CreateSubKey(ComClass)) com.SetValue("",ClassName);
            using(RegistryKey clsid=root.CreateSubKey(ComClass+@"\ProgId")) clsid.SetValue("",ProgId);
            using(RegistryKey program=root.CreateSubKey(ComProgram+@"\CLSID")) program.SetValue("",Clsid);
            using(RegistryKey inproc=root.CreateSubKey(ComClass+@"\InprocServer32")){
                // COM loads through mscoree.dll using the Class, Assembly, RuntimeVersion and
                // CodeBase values. The same values are repeated under a subkey named after the
                // assembly version.
                inproc.SetValue("","mscoree.dll");inproc.SetValue("ThreadingModel","Both");SetAssembly(inproc,assembly,library);
                using(RegistryKey versioned=inproc.CreateSubKey(assembly.Version.ToString())) SetAssembly(versioned,assembly,library);
            }
            using(RegistryKey add=root.CreateSubKey(WordRegistration)){
                add.SetValue("FriendlyName","公式排版");
                add.SetValue("Description","在 Word 中插入 LaTeX 公式并更新编号");
                // Written as DWORD 3, the value that InstallationStatus checks for.
                add.SetValue("LoadBehavior",3,RegistryValueKind.DWord);
            }
        }
        static void SetAssembly(RegistryKey key,AssemblyName assembly,string library) {
            key.SetValue("Class",ClassName);key.SetValue("Assembly",assembly.FullName);
            // CodeBase is an absolute file URI, which InstallationStatus turns back into a local
            // path.
            key.SetValue("RuntimeVersion","v4.0.30319");key.SetValue("CodeBase",new Uri(library).AbsoluteUri);
        }
        static void Unregister(RegistryKey root) {
            // Deletes the three trees Register creates. Passing false makes a missing key a no-op,
            // so uninstalling twice, or before any install, still succeeds. The extracted DLL
            // folder stays on disk.
            root.DeleteSubKeyTree(WordRegistration,false);root.DeleteSubKeyTree(ComClass,false);root.DeleteSubKeyTree(ComProgram,false);
        }
    }
}
