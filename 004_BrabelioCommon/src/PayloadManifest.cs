/*
 * Loads the product manifest shipped with the payload into plain string fields. Each key is read
 * with an empty default. AppId, ExeName and ProductName then fall back to built-in constants when
 * empty, while Version, Publisher, Description and AgreementUrl stay empty. A missing file, text
 * that is not a JSON object, or any exception gives null.
 */
using System;
using System.IO;
using System.Text;

namespace Brabelio.Common
{
    /// <summary>payload-manifest.json：安装包的产品信息（随 payload 一起发布）。</summary>
    public sealed class PayloadManifest
    {
        public string AppId = "";
        public string ProductName = "";
        public string Version = "";
        public string Publisher = "";
        public string ExeName = "";
        public string Description = "";
        public string AgreementUrl = "";

        /// <summary>读 manifest；文件不存在或解析失败返回 null。</summary>
        public static PayloadManifest Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var m = JsonUtil.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                if (m == null) return null;
                var r = new PayloadManifest();
                r.AppId = JsonUtil.GetString(m, "appId", "");
                r.ProductName = JsonUtil.GetString(m, "productName", "");
                r.Version = JsonUtil.GetString(m, "version", "");
                r.Publisher = JsonUtil.GetString(m, "publisher", "");
                r.ExeName = JsonUtil.GetString(m, "exeName", "");
                r.Description = JsonUtil.GetString(m, "description", "");
                r.AgreementUrl = JsonUtil.GetString(m, "agreementUrl", "");
                // Empty identity fields fall back to the built-in product defaults.
                if (string.IsNullOrEmpty(r.AppId)) r.AppId = Constants.DefaultAppId;
                // A manifest with an empty or absent exeName still yields a name to launch, e.g. a
                // file with only version and publisher gets the fallback constant.
                if (string.IsNullOrEmpty(r.ExeName)) r.ExeName = Constants.MainAppExeNameFallback;
                if (string.IsNullOrEmpty(r.ProductName)) r.ProductName = Constants.ProductName;
                return r;
            }
            catch { return null; }
        }
    }
}
