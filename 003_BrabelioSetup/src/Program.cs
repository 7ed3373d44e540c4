/*
 * Starts the installer. It opens a log file in the temp folder and creates a WPF application whose
 * unhandled dispatcher errors are logged, shown and marked handled. A named mutex allows one
 * running instance; a second launch brings the first one's window forward, shows a notice and
 * exits. The first instance claims a cleanup token, clears the cached app folder, releases the
 * assets and starts the background payload release before showing SetupWindow. On exit it
 * schedules a detached cmd process that deletes the cache folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Brabelio.Common;
namespace Brabelio.Setup {
public static class Program {
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd,int nCmdShow);
  const int SW_RESTORE=9;
  [STAThread]
  public static void Main(string[] args){
    ShellFs.MoveCurrentDirectoryToTemp();
    string logPath=Path.Combine(Path.GetTempPath(),"brabelio-setup.log");
    var log=new FileLogger(logPath,true,"");
    log.Log("=== torvalia 安装器启动（"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"）===");
    log.Log("exe="+PathRules.CurrentExePath()+" 管理员="+ProcessUtil.IsElevated()+" 有安装数据="+EmbeddedPayload.HasPayloadSource()+" 外置app7z="+File.Exists(EmbeddedPayload.ExternalApp7zPath()));
    var wpfApp=new Application();
    // The process ends when SetupWindow, the window passed to Run, closes.
    wpfApp.ShutdownMode=System.Windows.ShutdownMode.OnMainWindowClose;
    wpfApp.DispatcherUnhandledException+=(sender,e)=>{
      log.Error("未处理异常: "+e.Exception.Message+"\n"+e.Exception.StackTrace);
      try{System.Windows.MessageBox.Show("安装程序遇到错误："+e.Exception.Message+"\n\n详细日志："+logPath,"torvalia 安装",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Hand);}catch{}
      // Marking the error handled keeps the dispatcher running after the message box.
      e.Handled=true;
    };
    try{
      bool createdNew;
      // The mutex stays held through wpfApp.Run, so any launch during that time gets createdNew
      // false.
      using(var mutex=new Mutex(true,"quaravo_mutex",out createdNew)){
        if(!createdNew){
          log.Warn("已有安装器实例在运行，本次退出");
          ActivateExistingSetup(log);
          ShowAlreadyRunningTip();
          return;
        }
        try{
          string root=EmbeddedPayload.CacheRoot();
          // Deleting older tokens stops a cleanup script still pending from an earlier run,
          // because that script acts only while its own token file exists.
          if(Directory.Exists(root)){ foreach(var f in Directory.GetFiles(root,"cleanup-*.tok")){try{File.Delete(f);}catch{}} }
          Directory.CreateDirectory(root);
          File.WriteAllText(Path.Combine(root,"cleanup-"+Process.GetCurrentProcess().Id+".tok"),Process.GetCurrentProcess().Id.ToString());
        }catch(Exception ex){log.Warn("清理令牌接管失败（无害）: "+ex.Message);}
        try{
          string appCache=Path.Combine(EmbeddedPayload.CacheRoot(),Constants.SetupCacheAppDirName);
          // The cached app folder is removed so PrepareAssets below extracts a fresh copy.
          if(Directory.Exists(appCache)){ShellFs.RobustDeleteDir(appCache);log.Log("已清理缓存 app 目录");}
        }catch(Exception ex){log.Warn("清理缓存 app 目录失败（继续）: "+ex.Message);}

        // 先释放内置安装素材（背景/Logo）；失败退化为矢量/纯色
        EmbeddedPayload.PrepareAssets(log);
        // 主模块先释放：窗口一出现进度已在推进
        EmbeddedPayload.BeginReleasePayload(log);
        SetupWindow win=new SetupWindow(log);
        // The handler is attached before Run so it fires when the window closes.
        wpfApp.Exit+=(s,a)=>ScheduleCacheCleanup(log);
        wpfApp.Run(win);
      }
    }catch(Exception ex){
      log.Error("启动失败: "+ex.Message+"\n"+ex.StackTrace);
      try{System.Windows.MessageBox.Show("安装程序启动失败："+ex.Message+"\n\n详细日志："+logPath,"torvalia 安装",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Hand);}catch{}
    }
  }
  static void ActivateExistingSetup(FileLogger log){
    try{
      int currentPid=Process.GetCurrentProcess().Id;
      // Processes are matched by the setup exe's name, so a copy running under another file name
      // is not found.
      foreach(var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Constants.SetupExeName))){
        if(p.Id==currentPid)continue;
        var hwnd=p.MainWindowHandle;
        // A zero handle means that instance has not created its window yet; the next match is
        // tried.
        if(hwnd!=IntPtr.Zero){ShowWindow(hwnd,SW_RESTORE);SetForegroundWindow(hwnd);log.Log("已唤起已有安装器窗口 pid="+p.Id);return;}
      }
      log.Warn("未找到可唤起的已有安装器窗口（可能仍在启动中）");
    }catch(Exception ex){log.Warn("唤起已有安装器窗口失败（无害）: "+ex.Message);}
  }
  static void ShowAlreadyRunningTip(){
    // The language comes from the persisted file, since this instance never showed its own window.
    try{Lang.Set(Lang.Load());System.Windows.MessageBox.Show(Lang.T("alreadyRunningMsg"),Lang.T("alreadyRunningTitle"),System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);}catch{}
  }
  // 安装器退出后静默清理解压的随包缓存（防缓存目录无限膨胀）
  static void ScheduleCacheCleanup(FileLogger log){
    try{
      string cacheRoot=EmbeddedPayload.CacheRoot();
      bool hasCache=Directory.Exists(Path.Combine(cacheRoot,Constants.PayloadDirName))||Directory.Exists(Path.Combine(cacheRoot,Constants.SetupCacheAppDirName));
      if(!hasCache)return;
      // 令牌文件路径供子进程探测
      string myTok=Path.Combine(cacheRoot,"cleanup-"+Process.GetCurrentProcess().Id+".tok");
      string tmp=Path.GetTempPath();
      // 路径经环境变量以延迟展开传入，不参与命令解析
      string script="ping -n 3 127.0.0.1 >nul & for /l %i in (1,1,6) do @if exist \"!SETUP_CACHE_TOK!\" if exist \"!SETUP_CACHE_DIR!\" (ping -n 3 127.0.0.1 >nul & rd /s /q \"!SETUP_CACHE_DIR!\" >nul 2>&1) & if exist \"!SETUP_CACHE_TOK!\" if exist \"!SETUP_CACHE_DIR!\" echo [%date% %time%] cache cleanup incomplete: \"!SETUP_CACHE_DIR!\" >> \"!SETUP_CACHE_LOG!\"";
      // /v:on enables the !VAR! delayed expansion the script relies on, and UseShellExecute=false
      // is required for EnvironmentVariables to apply.
      var psi=new ProcessStartInfo(){FileName="cmd.exe",Arguments="/v:on /c "+script,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetTempPath()};
      psi.EnvironmentVariables["SETUP_CACHE_DIR"]=cacheRoot;
      psi.EnvironmentVariables["SETUP_CACHE_TOK"]=myTok;
      psi.EnvironmentVariables["SETUP_CACHE_LOG"]=Path.Combine(tmp,"brabelio-setup.log");
      // The process is not waited on, so it keeps running after the installer exits.
      Process.Start(psi);
      log.Log("已调度缓存清理: "+cacheRoot);
    }catch(Exception ex){log.Warn("调度缓存清理失败（无害，可手动删除缓存目录）: "+ex.Message);}
  }
}
}
