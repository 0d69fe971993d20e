using System;

using AppControl.Service;

namespace AppControl.Extension.Interface
{
  /// <summary>
  /// USBCommandソケットインタフェース
  /// </summary>
  public interface IUSBCommandSocket : ICommandSocket, IDisposable
  {
    /// <summary>
    /// 通信路を確立する
    /// </summary>
    /// <param name="vendorID">端末VendorID</param>
    /// <param name="productID">端末ProductID</param>
    /// <param name="serial">端末Serialナンバー</param>
    /// <returns>true：成功, false：失敗</returns>
    bool Connect(int vendorID, int productID, string serial);
  }

  /// <summary>
  /// USBCommandソケットファクトリインタフェース
  /// </summary>
  public interface IUSBCommandSocketFactory
  {
    /// <summary>
    /// USBコマンドソケットオブジェクトを生成する
    /// </summary>
    /// <returns></returns>
    IUSBCommandSocket Create();
  }
}
