// Stand-in for the host program's HostServices library: the types that the host hands to cxnHost.
using System;

namespace HostServices
{
    /// <summary>Where a service's database is, and the service's own flags ("Key=Value;...").</summary>
    public class DatastoreSpec
    {
        public string ServerName { get; set; }
        public string DBName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ServiceSpecificFlags { get; set; }
    }

    public enum DataItem { WBSTable, WBSMeasurementsTable, WBSItemsTable }

    public class WBSLoadParams
    {
        public Guid WPId { get; set; }
    }
}
