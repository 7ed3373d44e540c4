namespace Brabelio.Updater
{
    /// <summary>更新器的进行阶段，供界面显示（颜色、装饰）使用</summary>
    public enum UpdatePhase
    {
        /// <summary>
        /// Members are declared in the order the update runs; Done and Failed are the final stages.
        /// </summary>
        Init,           // 刚启动
        Waiting,        // 等待父进程退出
        Downloading,    // ZIP 下载中
        Extracting,     // ZIP 解压中
        Replacing,      // 文件替换中
        Done,           // 完成
        Failed,         // 出错
    }
}
