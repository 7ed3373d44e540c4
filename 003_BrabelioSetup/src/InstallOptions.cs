/*
 * Holds the user's install choices, with the desktop shortcut on by default, and the result of
 * checking a target folder.
 */
using System.Windows;
using Brabelio.Common;
namespace Brabelio.Setup {
public sealed class InstallOptions {
    public string InstallDir="";
    public bool AutoStart=false;
    public bool CreateDesktop=true;   // 默认开启
    public string Lang="cn";
}
  // 目录安全校验结果
  public sealed class DirCheckResult{public bool Ok;public bool NonEmpty;public bool Overwrite;public string Reason="";}
}
