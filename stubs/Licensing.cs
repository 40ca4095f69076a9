// Stand-in for the licensing library (Traeger.License, LicenseCode, ILicenseDataSource,
// ProductRetailer, the licence user and Traeger.Dialogs.LicenseDialog). It plays a licence server
// that always refuses: the licence is expired, no feature is present, no user data is known and the
// dialog activates nothing.
using System;
using System.Reflection;

namespace Traeger
{
    internal interface ILicenseDataSource
    {
    }

    internal class LicenseCode : ILicenseDataSource
    {
        public LicenseCode(string productCode, string customerCode)
        {
        }
    }

    internal struct ProductRetailer
    {
    }

    internal class LicenseUser
    {
        public string CompanyName { get; }
        public string StreetName { get; }
        public string StreetNumber { get; }
        public string ZipCode { get; }
        public string CityName { get; }
        public string CountryName { get; }
        public string FirstName { get; }
        public string LastName { get; }
        public string Email { get; }
        public string RetailerName { get; }
    }

    internal class License
    {
        public License(Assembly assembly, ILicenseDataSource[] sources)
        {
        }

        public bool IsExpired
        {
            get { return true; }
        }

        public LicenseUser User { get; } = new LicenseUser();

        public bool HasMaxUsageDays
        {
            get { return true; }
        }

        public int RemainingUsageDays
        {
            get { return 0; }
        }

        public string SerialNumber
        {
            get { return null; }
        }

        public DateTime SupportExpiryDate
        {
            get { return DateTime.MinValue; }
        }

        public bool IsFeaturePresent(int feature)
        {
            return false;
        }
    }
}

namespace Traeger.Dialogs
{
    internal static class LicenseDialog
    {
        public static System.Windows.Forms.DialogResult Show(License license, string title, object owner, ProductRetailer? retailer, object options)
        {
            return System.Windows.Forms.DialogResult.Cancel;
        }
    }
}
