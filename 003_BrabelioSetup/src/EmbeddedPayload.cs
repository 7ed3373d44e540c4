/*
 * Copies the installer's data, either an embedded resource or an app.7z placed beside the running
 * exe, into a per-user cache folder and tracks whether that copy is complete. A release runs under
 * one lock and writes the manifest, the archive and the extractor in that order; the ready marker
 * is written last, and only after the archive's byte length matches its source.
 * IsCachePayloadValid accepts a cache only when the marker exists and the length matches, so a
 * later call skips copying again. ReleasePercent is shared with the window: -1 means not started,
 * 0 to 100 means copying or done, and -2 means failed. PrepareAssets works on its own, writing an
 * embedded zip and extracting it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Brabelio.Common;
namespace Brabelio.Setup {
public static class EmbeddedPayload {
  /// <summary>
  /// These are manifest resource names passed to Open; a name that is absent yields a null stream,
  /// not an exception.
  /// </summary>
  const string ResApp7z="Brabelio.Setup.Payload.App7z";const string ResManifest="Brabelio.Setup.Payload.Manifest";const string ResSevenZip="Brabelio.Setup.Payload.SevenZip";const string ResAssets="Brabelio.Setup.Payload.Assets";
  /// <summary>
  /// Byte length is the only content check. For example, a 20 MB source against a 10 MB cached copy
  /// is invalid even when the marker exists, and any exception also counts as invalid.
  /// </summary>
  public static bool IsCachePayloadValid(){try{long src=App7zSourceLength();if(src<0)return false;string cached=Path.Combine(CachePayloadDir(),Constants.PayloadArchiveName);if(!File.Exists(cached)||new FileInfo(cached).Length!=src)return false;return File.Exists(Path.Combine(CachePayloadDir(),Constants.PayloadReadyFile));}catch{return false;}}
  // 使用 %LOCALAPPDATA%，取不到时才退回 %TEMP%
  public static string CacheRoot(){string la=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);if(string.IsNullOrEmpty(la))la=Environment.GetEnvironmentVariable("LOCALAPPDATA")??Path.GetTempPath();return Path.Combine(la,Constants.SetupCacheDirName);}
  public static string CacheAppAssetsDir(){return Path.Combine(CacheRoot(),Constants.SetupCacheAppDirName,"assets");}
  public static string CachePayloadDir(){return Path.Combine(CacheRoot(),Constants.PayloadDirName);}
  /// <summary>
  /// This fallback archive sits in the folder of the running exe, under the same file name the
  /// cache uses.
  /// </summary>
  public static string ExternalApp7zPath(){return Path.Combine(PathRules.CurrentExeDir(),Constants.PayloadArchiveName);}
  // 安装数据来源是否可用（资源内置 或 安装程序旁放的 app.7z）
  public static bool HasPayloadSource(){
    // The embedded resource is preferred, and an exception while opening it is swallowed so the
    // external file is still checked.
    try { using(Stream s=Open(ResApp7z)){ if(s!=null) return true; } } catch {}
    try { return File.Exists(ExternalApp7zPath()); } catch { return false; }
  }
  /// <summary>
  /// -1 until a release reports progress, 100 on success or a valid cache, -2 after a failed
  /// release.
  /// </summary>
  static int _releasePercent=-1;
  public static int ReleasePercent=>_releasePercent;
  // 解压安装素材到缓存（一次性 zip），供安装向导背景/Logo 使用
  public static void PrepareAssets(FileLogger log){
    Stream s=null; try { s=Open(ResAssets); } catch {}
    if(s==null)return;
    string staged=null;
    try{
      string extractTo=Path.Combine(CacheRoot(),Constants.SetupCacheAppDirName);
      ShellFs.EnsureDir(extractTo);
      // The zip is staged next to its extraction folder; the finally block deletes it whether
      // extraction worked or not.
      staged=Path.Combine(extractTo,"assets.zip");
      WriteStream(s,staged,null);
      ZipExtractor.Extract(staged,Path.Combine(extractTo,"assets"),null,log);
      if(log!=null)log.Log("素材已从嵌入资源释放: "+Path.Combine(extractTo,"assets"));
    }catch(Exception ex){ if(log!=null)log.Warn("素材释放失败（界面退化为矢量/纯色）: "+ex.Message); }
    finally{ s.Dispose(); if(staged!=null){ try{File.Delete(staged);}catch{} } }
  }

  static readonly object ReleaseLock=new object();
  public static void BeginReleasePayload(FileLogger log){
    // With no source there is no thread, so ReleasePercent stays -1.
    if(!HasPayloadSource())return;
    // This is a background thread, so it does not keep the process alive once the window closes.
    var t=new Thread(()=>{
      // This check runs without the lock; ReleasePayloadSync checks again inside the lock.
      if(IsCachePayloadValid()){
        _releasePercent=100;
        if(log!=null)log.Log("缓存 payload 已就绪且有效，跳过重复释放");
        return;
      }
      ReleasePayloadSync(log);
    }){IsBackground=true};
    t.Start();
  }
  /// <summary>
  /// Returns the embedded length when that stream can seek, else the external file's length, else
  /// -1; the -1 makes both validity and the post-copy check fail.
  /// </summary>
  public static long App7zSourceLength(){try{using(Stream s=Open(ResApp7z)){if(s!=null&&s.CanSeek)return s.Length;}}catch{}try{var fi=new FileInfo(ExternalApp7zPath());return fi.Exists?fi.Length:-1;}catch{return -1;}}
  public static bool ReleasePayloadSync(FileLogger log){
    // The lock serializes the background release and any direct caller, so a caller that waits
    // then finds the cache valid at the first check.
    lock(ReleaseLock){
      try{
        if(IsCachePayloadValid())return true;
        string dst=CachePayloadDir();
        ShellFs.RobustDeleteDir(dst);
        // Leftover entries after deletion mean locked files; failing here avoids mixing old and
        // new payload files.
        if(Directory.Exists(dst)&&Directory.GetFileSystemEntries(dst).Length>0)throw new Exception("缓存 payload 目录清理失败（有文件被占用），拒绝覆盖写");
        ShellFs.EnsureDir(dst);
        WriteResource(ResManifest,Path.Combine(dst,Constants.PayloadManifestFile),log);
        WriteApp7z(Path.Combine(dst,Constants.PayloadArchiveName),log);
        WriteResource(ResSevenZip,Path.Combine(dst,Constants.SevenZipExeName),log);
        long expected=App7zSourceLength();long actual=new FileInfo(Path.Combine(dst,Constants.PayloadArchiveName)).Length;
        // For example, expected 20971520 and actual 10485760 throws, so no ready marker is written
        // and the catch sets -2.
        if(expected<0||actual!=expected)throw new Exception("app.7z 释放不完整（预期 "+expected+"B / 实际 "+actual+"B）");
        File.WriteAllText(Path.Combine(dst,Constants.PayloadReadyFile),SevenZip.PayloadReadyContent);
        _releasePercent=100;
        if(log!=null)log.Ok("payload 已从嵌入资源释放: "+dst+" app.7z="+actual+"B");
        return true;
      }catch(Exception ex){
        _releasePercent=-2;
        // Removing the marker keeps IsCachePayloadValid false for a partially written folder.
        try{File.Delete(Path.Combine(CachePayloadDir(),Constants.PayloadReadyFile));}catch{}
        if(log!=null)log.Error("payload 释放失败: "+ex.Message);
        return false;
      }
    }
  }
  static System.IO.Stream Open(string name){
    return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
  }
  static void WriteResource(string name,string target,FileLogger log){ using(Stream s=Open(name)){ if(s==null)throw new Exception("嵌入资源缺失: "+name); WriteStream(s,target,log); } }
  // app.7z 优先内置；否则与安装程序放一起的 app.7z
  static void WriteApp7z(string target,FileLogger log){
    Stream s=null; try { s=Open(ResApp7z); } catch {}
    // Only the embedded copy reports incremental progress; the external copy is a single File.Copy
    // that jumps to 100.
    if(s!=null){ using(s){ WriteStream(s,target,log,true); } return; }
    string ext=ExternalApp7zPath();
    if(!File.Exists(ext))throw new Exception("安装数据缺失（app.7z 应与安装程序放在同一目录）: "+ext);
    File.Copy(ext,target,true); _releasePercent=100;
    if(log!=null)log.Log("payload 已从外部文件复制: "+ext);
  }
  static void WriteStream(Stream src,string target,FileLogger log,bool progress=false){
    // A stream that cannot seek gives total 0, which leaves the percent unchanged while copying.
    long total=src.CanSeek?src.Length:0;
    using(var fs=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None)){
      var buf=new byte[1048576];long copied=0;int n;
      // Percent follows app.7z alone and is set only when the length is known; for example 5 MB copied of 20 MB gives 25.
      while((n=src.Read(buf,0,buf.Length))>0){fs.Write(buf,0,n);copied+=n;if(progress&&total>0)_releasePercent=(int)(copied*100/total);}
    }
  }
}
}
