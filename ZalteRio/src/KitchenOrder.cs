/*
 * Data record for one order sent to the kitchen. It holds its lines as string arrays, the table
 * and guest count, and a Status that starts at NEW, with PREP and DONE as the other constants.
 * StatusTime and Paused sit alongside the status.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public class KitchenOrder
    {
        public const string New = "NEW";
        public const string Prep = "PREP";
        public const string Done = "DONE";

        public int OrderNo;
        public DateTime Time;
        public string Cashier = "";
        public string Table = "";
        public int Guests;
        public List<string[]> Lines = new List<string[]>();

        public string File = "";
        public string Status = New;
        public DateTime StatusTime;
        public bool Paused;

        public string Note = "";
        public string Key = "";
    }
}
