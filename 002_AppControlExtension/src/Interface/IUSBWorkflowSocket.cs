namespace AppControl.Extension.Interface
{
  /// <summary>
  /// USBWorkflowファイル操作インタフェース
  /// </summary>
  public interface IUSBWorkflowSocket
  {
    /// <summary>
    /// USBWorkflowサービスを通知する
    /// </summary>
    bool NotifyServiceStatusStart(int vendorID, int productID, string serial);

    /// <summary>
    /// USBWorkflowサービスを完了通知する
    /// </summary>
    bool NotifyServiceStatusStop(int vendorID, int productID, string serial);
  }
}
