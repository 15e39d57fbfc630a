/*
 * Message made of a type tag and an untyped data payload.
 */
namespace NorriTo.Server
{
    public class frontWebsocket
    {
        /// <summary>
        /// 返回数据类型，eq：设备列表， c710:单个设备详情，req_list：获取设备列表
        /// </summary>
        public string type;
        public object data;
    }
}
