namespace RMBrowseTool
{
    /// <summary>
    /// 返答受信クラスインターフェイス
    /// </summary>
    interface IReplyReceiver
    {
        /// <summary>
        /// 返答取得
        /// </summary>
        /// <param name="reply">返答</param>
        void SetReply(string reply);
    }
}
