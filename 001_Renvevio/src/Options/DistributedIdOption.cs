namespace Renvevio.Options
{
    //百度UidGenerator配置类
    public class DistributedIdOption
    {
        //WorkerId  100个左右 10bit
        public int WorkerId { get; set; }
        //12Bits作为当前毫秒内自增数 sequence 4096
        public int DatacenterId { get; set; }
        //Stable Increment like AUTO_INCREMENT in MySQL others self-defined. eg. modeled department creation date "20211020".
        //40.44 days 27Bits timestamp 134217728
        //ignore darabase snowFlake when Sequence equals 0;
        public int Sequence { get; set; }
        //date format.
        public int StartDate { get; set; }
    }
}
