namespace RMBrowseTool
{
    /// <summary>
    /// Receives device list changes; ChangeDeviceInfo finds its entry by IP string.
    /// </summary>
    public interface IForm
    {
        /// <summary>
        /// リストに追加
        /// </summary>
        /// <param name="info">追加情報</param>
        void AppendDevice(DeviceInfo info);

        /// <summary>
        /// リスト情報を変更
        /// </summary>
        /// <param name="ip">変更IP</param>
        /// <param name="info">変更情報</param>
        void ChangeDeviceInfo(string ip, DeviceInfo info);

        /// <summary>
        /// リストをクリア
        /// </summary>
        void ClearDeviceList();
    }
}
