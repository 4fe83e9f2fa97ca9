using System;
using System.Collections.Generic;

namespace RMBrowseTool
{
    /// <summary>
    /// Each value's number follows from its position in the declaration. If these numbers are ever
    /// stored or compared as integers, adding a member anywhere but the end renumbers every member
    /// after it.
    /// </summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// The explicit zero makes a default or uninitialized field read as None.
        /// </summary>
        None = 0,
        /// <summary>
        /// Later members count up from here in declaration order: UpdateWait is 1, Updating 2,
        /// Error 3, Complete 4, Success 5, Failed 6, StartError 7, Skip 8 and SendFinish 9.
        /// </summary>
        UpdateWait,
        Updating,
        Error,
        Complete,
        Success,
        Failed,
        StartError,
        Skip,
        SendFinish,
        Sending_DANTE,
    }


    /// <summary>
    /// デバイス検索管理インターフェイス
    /// </summary>
    public interface IBrowseManager
    {
        /// <summary>
        /// ネットワークインターフェイス名設定
        /// </summary>
        /// <param name="name">設定するネットワークインターフェイス名</param>
        void SetNetworkInterfaceName(string name);

        /// <summary>
        /// ネットワークインターフェイス名取得
        /// </summary>
        /// <returns>名前</returns>
        string GetNetworkInterfaceName();

        /// <summary>
        /// IPアドレス取得
        /// </summary>
        /// <returns>
        /// 現在のIPアドレス、nullは対象のネットワークインターフェイスが設定されていない
        /// </returns>
        string GetCurrentIP();

        /// <summary>
        /// デバイス検索開始
        /// </summary>
        void StartDetectDevice();

        /// <summary>
        /// デバイス検索開始
        /// </summary>
        /// <param name="start">開始IPアドレス</param>
        /// <param name="end">終了IPアドレス</param>
        void StartDetectDevice(uint start, uint end);

        /// <summary>
        /// デバイス検索開始
        /// </summary>
        /// <param name="ipList">検索を行うIPアドレス</param>
        void StartDetectDevice(List<UInt32> ipList);

        /// <summary>
        /// ブラウザオープン
        /// </summary>
        /// <param name="ipAddress">指定IP</param>
        void OpenBrowser(string ipAddress);

        /// <summary>
        /// 識別情報送信
        /// </summary>
        /// <param name="ipAddress">指定IP</param>
        void SendIdentify(string ipAddress);

        /// <summary>
        /// 情報送受信フォーム追加
        /// </summary>
        /// <param name="form">情報送受信フォーム</param>
        void AppendForm(IForm form);

        /// <summary>
        /// 情報送受信フォーム削除
        /// </summary>
        /// <param name="form">情報送受信フォーム</param>
        void RemoveForm(IForm form);

        /// <summary>
        /// デバイスリストファイル読み込み
        /// </summary>
        /// <param name="file">デバイスリストファイル</param>
        /// <returns>true:成功 false:失敗</returns>
        bool LoadDeviceListFile(string file);

        /// <summary>
        /// デバイスリストファイル保存
        /// </summary>
        /// <param name="file">デバイスリストファイル</param>
        /// <returns>true:成功 false:失敗</returns>
        bool SaveDeviceListFile(string file);

        /// <summary>
        /// 検索対象IPアドレスリスト取得
        /// </summary>
        /// <returns>対象IPアドレスリスト</returns>
        List<string> GetSearchIPAddress();

        /// <summary>
        /// パスワード取得
        /// </summary>
        /// <param name="ip">IPアドレス</param>
        /// <returns>パスワード</returns>
        string GetPassword(string ip);

        /// <summary>
        /// 現在のデバイスリスト出力
        /// </summary>
        /// <returns>デバイスリスト</returns>
        List<DeviceInfo> CurrentDeviceList();
    }
}
