namespace NorriTo.Server
{
    /// <summary>
    /// Live state of one machine, updated from controller reads and used to build uploads.
    /// </summary>
    public class newPlc
    {
        public int id_slave;
        public int equipNum;
        public string id_equipment;
        /// <summary>
        /// 油压
        /// </summary>
        public string oil_press;
        /// <summary>
        /// 胶压
        /// </summary>
        public string glue_press;
        /// <summary>
        /// 流量
        /// </summary>
        public string flow;
        public string id_rpt03;
        public int flowMeter;
        /// <summary>
        /// 设备是否收到上位机的信息
        /// </summary>
        public bool connected = false;
        public int errTime = 0;
        public string oldPlcAddr = "";
        /// <summary>
        /// 最高进水水压
        /// </summary>
        public decimal c_max_water = -100m;

        /// <summary>
        /// 3维1 最高流动水压
        /// </summary>
        public decimal c_max_oil = -100m;
        /// <summary>
        /// 最高灌胶压力
        /// </summary>
        public decimal c_max_glue = -100m;
        public decimal c_max_flow = -100m;
        /// <summary>
        /// 本次报告的起始流量（累计流量）
        /// </summary>
        public decimal flow_start = 0m;

        /// <summary>
        /// 最后的状态
        /// </summary>
        public int state = -1;
        /// <summary>
        /// 记录上次的状态，用以判断是否上传数据至数据库，而后更新
        /// </summary>
        public int last_state = -1;
        /// <summary>
        /// 注塑灌胶时间
        /// </summary>
        public int feed_dura = 0;
        /// <summary>
        /// 开始注塑灌胶时间
        /// </summary>
        public string feed_date_begin = "";
        /// <summary>
        /// 榨料力度
        /// </summary>
        public string feed_press = "0";
        public string water_press = "0";
        /// <summary>
        /// 是否在进行注塑灌胶 0否，1是|
        /// </summary>
        public int feed_state = 0;
        /// <summary>
        /// 榨料时间
        /// </summary>
        public int squeeze_dura = 0;
        /// <summary>
        /// 开始榨料时间
        /// </summary>
        public string squeeze_date_begin = "";
        public string squeeze_press = "0";
        /// <summary>
        /// 是否在进行榨料 0否，1是
        /// </summary>
        public int squeeze_state = 0;
        /// <summary>
        /// 流动（反向冲洗）时间
        /// </summary>
        public int back_flush_dura = 0;

        public string back_flush_date_begin = "";
        /// <summary>
        /// 是否在流动（反向冲洗） 0否，1是
        /// </summary>
        public int back_flush_state = 0;
        /// <summary>
        /// 泄压时间
        /// </summary>
        public int drawdown_press_drua = 0;
        /// <summary>
        /// 开始泄压时间
        /// </summary>
        public string drawdown_press_date_begin = "";
        /// <summary>
        /// 是否在进行泄压 0否，1是
        /// </summary>
        public int drawdown_press_state = 0;
        /// <summary>
        /// 单次流动（反向冲洗）时间
        /// </summary>
        public int single_back_flush_dura = 0;
        /// <summary>
        /// 顺序流动（反向冲洗）时间
        /// </summary>
        public string single_back_flush_date_begin = "";
        /// <summary>
        /// 是否为单次流动（反向冲洗） 0否，1是
        /// </summary>
        public int single_back_flush_state = 0;
        /// <summary>
        /// 前吹时间
        /// </summary>
        public int fore_blow_dura = 0;
        /// <summary>
        /// 前吹萌发时间
        /// </summary>
        public string fore_blow_date_begin = "";
        /// <summary>
        /// 是否在前吹操作 0否，1是
        /// </summary>
        public int fore_blow_state = 0;

        /// <summary>
        /// 左冲洗时间
        /// </summary>
        public int left_flush_dura = 0;
        /// <summary>
        /// 左冲洗开始时间
        /// </summary>
        public string left_flush_date_begin = "";
        /// <summary>
        /// 是否在进行反面点胶左冲洗 0否，1是
        /// </summary>
        public int left_flush_state = 0;

        /// <summary>
        /// 右冲洗时间
        /// </summary>
        public int right_flush_dura = 0;
        /// <summary>
        /// 右冲洗开始时间
        /// </summary>
        public string right_flush_date_begin = "";
        /// <summary>
        /// 是否在进行反面点胶右冲洗 0否，1是
        /// </summary>
        public int right_flush_state = 0;

        /// <summary>
        /// 设备油桶大小
        /// </summary>
        public string oil_max = "1000";
        /// <summary>
        /// 设备胶桶大小
        /// </summary>
        public string glue_max = "1000";
    }
}
