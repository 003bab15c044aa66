using System;
using System.Collections.Generic;

namespace ZalteRio.Bookings
{
    public sealed class BookingService : BookingEntity
    {
        public string Pid { get; set; } = "";
        public string Name { get; set; } = "";
        public int Duration { get; set; }
        public int Before { get; set; }
        public int After { get; set; }
        public long Price { get; set; }
        public int Capacity { get; set; } = 1;
        public bool Active { get; set; } = true;
        public bool Online { get; set; } = true;
        public int LeadMin { get; set; }
        public int LeadMaxDays { get; set; } = 366;
        public string DepositMode { get; set; } = "none";
        public long DepositValue { get; set; }
        public List<string> ResourceKinds { get; set; } = new List<string>();
        public List<string> Staff { get; set; } = new List<string>();
        public List<BookingAddon> Addons { get; set; } = new List<BookingAddon>();
        public List<string> Questions { get; set; } = new List<string>();
        public int RebookWeeks { get; set; }
    }
    public sealed class BookingAddon { public string Id { get; set; } = ""; public string Pid { get; set; } = ""; public string Name { get; set; } = ""; public string Name2 { get; set; } = ""; public long Price { get; set; } public int Duration { get; set; } }
    public sealed class BookingStaff : BookingEntity
    {
        public string Name { get; set; } = "";
        public string Branch { get; set; } = "";
        public bool Bookable { get; set; } = true;
        public bool Online { get; set; } = true;
        public int Slot { get; set; }
        public int Order { get; set; }
        public List<string> Services { get; set; } = new List<string>();
    }
    public sealed class BookingCustomer { public string Phone { get; set; } = ""; public string Email { get; set; } = ""; public string Lang { get; set; } = ""; }
    public sealed class BookingHours { public string From { get; set; } = ""; public string To { get; set; } = ""; }
    public sealed class BookingMessage : BookingEntity
    {
        public string Appointment { get; set; } = "";
        public long AppointmentVersion { get; set; }
        public string Branch { get; set; } = "main";
        public string Customer { get; set; } = "";
        public string Kind { get; set; } = "";
        public DateTimeOffset Due { get; set; }
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Language { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
