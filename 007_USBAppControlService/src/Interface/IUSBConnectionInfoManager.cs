using System.Collections.Generic;
using WorkflowCommand.Common;

namespace USBAppControlService.Interface
{
    /// <summary>
    /// USB接続情報管理インターフェース
    /// 
    ///  USB接続端末情報を扱う．
    ///  USB接続端末情報の各フィールドの説明はUSBConnectionInformationクラスを参照
    ///  
    /// </summary>
    public interface IUSBConnectionInfoManager
    {
        /// <summary>
        ///  接続情報をファイルから読み込む
        /// </summary>
        /// <returns>接続情報</returns>
        List<USBConnectionInformation> LoadConnectionInformation();

        /// <summary>
        ///  接続情報をファイルに書き込む
        /// </summary>
        /// <param name="lists">接続情報</param>
        void SaveConnectionInformation(List<USBConnectionInformation> lists);

        /// <summary>
        ///  接続情報にUSB接続端末情報を追加
        /// </summary>
        /// <param name="addDevice">接続端末情報</param>
        void AddConnectionInformation(USBConnectionInformation addDevice);

        /// <summary>
        ///  接続情報からUSB接続端末情報を削除
        /// </summary>
        /// <param name="removeDevice">接続端末情報</param>
        void RemoveConnectionInformation(USBConnectionInformation removeDevice);
    }
}
