namespace ZalteRio.Devices
{
    /// <summary>One access event of a Hikvision terminal, as AcsEvent lists it (HikPull.Events).</summary>
    public sealed class HikEvent
    {
        public long SerialNo;
        public string EmployeeNo = "";
        public string Name = "";
        public string Time = "";               // ISO time with offset, the terminal's own clock
        public int MajorType;
        public int MinorType;
        public string AttendanceStatus = "";   // checkIn | checkOut | breakOut | ... or ""
        public string Verify = "";             // face | fingerprint | card | password | ""
    }
}
