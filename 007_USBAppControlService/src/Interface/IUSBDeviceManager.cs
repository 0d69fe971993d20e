namespace USBAppControlService.Interface
{
    /// <summary>
    /// USBデバイスの管理機能インターフェース
    /// </summary>
    /// <remarks>
    /// USB機器の情報を管理する。
    /// </remarks>
    public interface IUSBDeviceManager
    {
        /// <summary>
        /// デバイスを探す
        /// </summary>
        /// <param name="vendorID">ベンダーID</param>
        /// <param name="productID">プロダクトID</param>
        /// <param name="serial">シリアル番号</param>
        /// <returns></returns>
        bool FindDevice(int vendorID, int productID, string serial);

        /// <summary>
        /// ワークフロー要求機能が製品上でサポートされているかどうかを返す
        /// </summary>
        /// <param name="vendorID">ベンダーID</param>
        /// <param name="productID">プロダクトID</param>
        /// <param name="serial">シリアル番号</param>
        /// <returns>true : サポートされている、false : サポートされていない</returns>
        bool IsWorkflowFunctionSupported(int vendorID, int productID, string serial);

        /// <summary>
        /// ワークフロー要求が発生したかを返す
        /// </summary>
        /// <param name="vendorID">ベンダーID</param>
        /// <param name="productID">プロダクトID</param>
        /// <param name="serial">シリアル番号</param>
        /// <returns>true : あり、false : なし</returns>
        bool IsWorkflowFunctionRequested(int vendorID, int productID, string serial);

        /// <summary>
        /// ボタン押下のワークフロー機能が製品上でサポートされているかどうかを返す
        /// </summary>
        /// <param name="vendorID">ベンダーID</param>
        /// <param name="productID">プロダクトID</param>
        /// <param name="serial">シリアル番号</param>
        /// <returns>true : サポートされている、false : サポートされていない</returns>
        bool IsButtonWorkflowFunctionSupported(int vendorID, int productID, string serial);
    }
}
