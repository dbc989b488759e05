/*
 * Defines the JSON shape of the license file: a signature plus a status holding a device id, a
 * user name and per-module entries. It also defines the text form of a status, which is what the
 * signature covers. LicenseStatus.Default holds the accepted status and is null until something
 * sets it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ValteNo.CommonModule.Json;

namespace MotionHost.ViewModels
{
    public class LicenseFile
    {
        public string Signature { get; set; } = "";
        public LicenseStatus LicenseStatus { get; set; }
    }
    
    public class LicenseStatus
    {
        private static LicenseStatus _default;
        public static LicenseStatus Default { get => _default; set => _default = value; }

        public string DeviceId { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;
        public List<ModuleLicense> ModuleLicenses { get; set; } = new List<ModuleLicense>();

        /// <summary>
        /// Builds the signed text: the device id, the user name, then four lines per module in list
        /// order. Those four lines are the title, the key, True or False, and the expiry as
        /// yyyyMMdd, or an empty line when no expiry is set. Each line ends with
        /// Environment.NewLine. Any change to the order, format or line endings changes the text
        /// and breaks verification of existing files.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1000);
            sb.AppendLine(DeviceId);
            sb.AppendLine(UserName);
            foreach (var feature in this.ModuleLicenses)
            {
                sb.AppendLine(feature.Title);
                sb.AppendLine(feature.Key);
                sb.AppendLine($"{feature.IsLicensed}");
                sb.AppendLine($"{feature.ExpirationDate?.ToString("yyyyMMdd")}");
            }
            return sb.ToString();
        }
    }

    public class ModuleLicense
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsLicensed { get; set; }
        public DateTime? ExpirationDate { get; set; }

        public ModuleLicense()
        { }

        public ModuleLicense(string key, string title, bool isLicensed = false, DateTime? expirationDate = null)
        {
            Key = key; Title = title; IsLicensed = isLicensed; ExpirationDate = expirationDate;
        }
    }
}
