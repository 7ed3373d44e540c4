using System;
using System.Collections.Generic;
using System.IO;
using Brabelio.Common;
namespace Brabelio.Setup {
/// <summary>
/// Provides the installer's text in two languages, "cn" and "tw". The choice lives in one static
/// field; Set maps any value other than "tw" to "cn". SetAndPersist writes the choice to a small
/// file in the main app's user-data folder, and Load reads it back on a later run. T looks a key up
/// in the table for the current language, falls back to the key itself, then fills {name}
/// placeholders from key/value pairs.
/// </summary>
public static class Lang {
  static string _current="cn";
  public static string Current=>_current;
  public static void Set(string lang){ _current=lang=="tw"?"tw":"cn"; }
  /// <summary>
  /// A failed write is ignored; the in-memory choice still applies for this run.
  /// </summary>
  public static void SetAndPersist(string lang){ Set(lang); try{ File.WriteAllText(LangMemoryFile(),_current); }catch{} }
  /// <summary>
  /// The file text is trimmed and lowercased; any other content, a missing file or a read error
  /// gives "cn".
  /// </summary>
  public static string Load(){ try{ string f=LangMemoryFile(); if(File.Exists(f) && File.ReadAllText(f).Trim().ToLowerInvariant()=="tw") return "tw"; }catch{} return "cn"; }
  static string LangMemoryFile(){
    string dir=PathRules.MainAppUserDataDir();
    // The folder is created on every call so the first write does not fail; creation errors are
    // ignored and surface, if at all, in the caller's own catch.
    try{ Directory.CreateDirectory(dir); }catch{}
    return Path.Combine(dir,"installer-lang");
  }

  /// <summary>
  /// The two array slots are both null, so the loop in the other overload runs once and replaces
  /// any literal "{}" in the text with an empty string.
  /// </summary>
  public static string T(string key){ return T(key,new string[2]); }
  public static string T(string key, params string[] kv) {
    string text;
    // A key missing from the current table is shown as the raw key text.
    if(!(_current=="tw"?Tw:Cn).TryGetValue(key,out text))text=key;
    // Arguments are read in pairs of name and value; an odd trailing element is skipped and a null
    // value becomes empty. For example, T("diskFull","mb","350") turns {mb} into 350.
    if(kv!=null)for(int i=0;i+1<kv.Length;i+=2)text=text.Replace("{"+kv[i]+"}",kv[i+1]??"");
    return text;
  }
  /// <summary>
  /// Placeholders such as {v}, {old}, {new}, {name} and {mb} are filled by callers through T's
  /// pairs.
  /// </summary>
  static readonly Dictionary<string,string> Cn=new Dictionary<string,string>{
    {"appName","归豆加速器"},{"langLabel","中文简体"},{"title","安装"},{"agreePrefix","同意"},{"agreement","《用户许可协议》"},
    {"custom","自定义安装"},{"installNow","一键安装"},{"installPath","安装路径"},{"browse","浏览"},{"desktopShortcut","创建桌面图标"},{"autoStart","开机自动启动"},
    {"installing","正在安装中,请稍后..."},{"preparing","正在准备安装数据..."},{"installFailed","安装失败"},{"back","返回"},
    {"installDone","安装完成"},{"installSuccess","安装成功"},{"launchNow","立即体验"},{"detected","检测到已安装版本"},{"overrideHint","，再次安装将覆盖升级"},
    {"installedTitle","已检测到安装"},{"sameVersionMsg","本机已安装 归豆加速器 v{v}，是否重新安装以修复？"},
    {"upgradeMsg","本机已安装 v{old}，本次将升级到 v{new}。是否继续？"},{"downgradeMsg","本机已安装更高的 v{old}，本次安装会降级到 v{new}。是否继续？"},
    {"alreadyRunningTitle","安装程序已在运行"},{"alreadyRunningMsg","归豆加速器安装程序已经打开，请查看屏幕上已存在的安装窗口。"},
    {"runningTitle","程序正在运行"},{"runningMsg","检测到 {name} 正在运行，继续安装需要先关闭它。是否立即关闭？"},
    {"closeAndInstall","关闭并继续安装"},{"notNow","暂不安装"},
    {"dirErrorTitle","无法安装到该目录"},{"dirRoot","安装路径不能是磁盘根目录，请选择一个子文件夹。"},
    {"dirSysdir","安装路径不能位于系统目录内，请更换其它文件夹。"},{"dirBadchar","安装路径包含非法字符，请更换其它文件夹。"},
    {"dirUnwritable","没有该目录的写入权限，请更换其它文件夹。"},{"dirErrorOk","知道了"},{"rechoose","重新选择"},
    {"notEmptyTitle","目录非空"},{"notEmptyMsg","选择的目录中已存在文件，继续安装会与现有文件混合，建议使用空目录。是否仍要继续？"},
    {"continueInstall","仍然继续"},{"chooseDirTitle","选择安装位置"},
    {"payloadTimeout","安装数据准备超时，请重新运行安装程序。"},
    {"payloadMissing","容器内未找到安装数据（payload/app.7z 或 7za.exe 缺失）。"},
    {"diskFull","目标磁盘空间不足：至少需要约 {mb} MB，请清理后重试。"},
    {"subtitle","全球专线加速 稳定低延迟 畅享欢乐每一刻"},
    {"launchAccelerator","启动加速器"},
  };
  static readonly Dictionary<string,string> Tw=new Dictionary<string,string>{
    {"appName","归豆加速器"},{"langLabel","中文繁體"},{"title","安裝"},{"agreePrefix","同意"},{"agreement","《用戶許可協議》"},
    {"custom","自定義安裝"},{"installNow","一鍵安裝"},{"installPath","安裝路徑"},{"browse","瀏覽"},{"desktopShortcut","創建桌面圖標"},{"autoStart","開機自動啟動"},
    {"installing","正在安裝中,請稍後..."},{"preparing","正在準備安裝數據..."},{"installFailed","安裝失敗"},{"back","返回"},
    {"installDone","安裝完成"},{"installSuccess","安裝成功"},{"launchNow","立即體驗"},{"detected","檢測到已安裝版本"},{"overrideHint","，再次安裝將覆蓋升級"},
    {"installedTitle","已檢測到安裝"},{"sameVersionMsg","本機已安裝 归豆加速器 v{v}，是否重新安裝以修復？"},
    {"upgradeMsg","本機已安裝 v{old}，本次將升級到 v{new}。是否繼續？"},{"downgradeMsg","本機已安裝更高的 v{old}，本次安裝會降級到 v{new}。是否繼續？"},
    {"alreadyRunningTitle","安裝程式已在執行"},{"alreadyRunningMsg","归豆加速器安裝程式已經開啟，請查看螢幕上已存在的安裝視窗。"},
    {"runningTitle","程式正在執行"},{"runningMsg","檢測到 {name} 正在執行，繼續安裝需要先關閉它。是否立即關閉？"},
    {"closeAndInstall","關閉並繼續安裝"},{"notNow","暫不安裝"},
    {"dirErrorTitle","無法安裝到該目錄"},{"dirRoot","安裝路徑不能是磁碟根目錄，請選擇一個子資料夾。"},
    {"dirSysdir","安裝路徑不能位於系統目錄內，請更換其它資料夾。"},{"dirBadchar","安裝路徑包含非法字元，請更換其它資料夾。"},
    {"dirUnwritable","沒有該目錄的寫入權限，請更換其它資料夾。"},{"dirErrorOk","知道了"},{"rechoose","重新選擇"},
    {"notEmptyTitle","目錄非空"},{"notEmptyMsg","選擇的目錄中已存在檔案，繼續安裝會與現有檔案混合，建議使用空目錄。是否仍要繼續？"},
    {"continueInstall","仍然繼續"},{"chooseDirTitle","選擇安裝位置"},
    {"payloadTimeout","安裝資料準備逾時，請重新執行安裝程式。"},
    {"payloadMissing","容器內未找到安裝資料（payload/app.7z 或 7za.exe 缺失）。"},
    {"diskFull","目標磁碟空間不足：至少需要約 {mb} MB，請清理後重試。"},
    {"subtitle","全球專線加速 穩定低延遲 暢享歡樂每一刻"},
    {"launchAccelerator","啟動加速器"},
  };
}
}
