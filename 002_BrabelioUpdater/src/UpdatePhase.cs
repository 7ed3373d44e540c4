namespace Brabelio.Updater
{
    /// <summary>アップデーターの進行段階。UI 表示（色・装飾）に使う</summary>
    public enum UpdatePhase
    {
        /// <summary>
        /// Members are declared in the order the update runs; Done and Failed are the final stages.
        /// </summary>
        Init,           // 起動直後
        Waiting,        // 親プロセス終了待ち
        Downloading,    // ZIP ダウンロード中
        Extracting,     // ZIP 展開中
        Replacing,      // ファイル置換中
        Done,           // 完了
        Failed,         // エラー
    }
}
