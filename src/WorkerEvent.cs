namespace CalbeVio
{
    /// What a worker tells the form with each WorkerEventKind.
    public class WorkerEvent
    {
        public string Text;          // Phase: 文本提示
        public bool Indeterminate;   // Phase: 进度未知
        public long Total;           // Total: 总字节数
        public long Downloaded;      // Progress: 已下载字节数
        public string Message;       // Fatal: 错误信息
    }
}
