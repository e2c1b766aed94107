/*
 * Derives a machine-specific number from a drive's volume serial, compares it with the digits on
 * the first line of a license file, and checks a fixed trial cutoff. ValidateLicenseFile calls
 * ComputeSerialValue first, so each validation re-reads the volume serial. All three methods push
 * their outcome into DrawingSettings and report failures through LotTools.ShowError.
 */
using CadTools;
using Resources;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace App
{
    public static class LicenseChecker
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "GetVolumeInformation")]
        static extern bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);
        public static double ComputeSerialValue()
        {
            StringBuilder lpVolumeNameBuffer = new StringBuilder(261);
            StringBuilder lpFileSystemNameBuffer = new StringBuilder(261);
            if (!GetVolumeInformation(ResourceStrings.tm(), lpVolumeNameBuffer, lpVolumeNameBuffer.Capacity, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, lpFileSystemNameBuffer, lpFileSystemNameBuffer.Capacity))
            {
                DrawingSettings.Fraction(0);
                return 0;
            }

            int volumeNum;
            // The unchecked cast reinterprets serials above int.MaxValue as negative numbers, so
            // the string can start with a minus sign.
            unchecked
            {
                volumeNum = (int)lpVolumeSerialNumber;
            }

            string volumeStr = volumeNum.ToString(CultureInfo.InvariantCulture);
            string lastFive = volumeStr.Length >= 5 ? volumeStr.Substring(volumeStr.Length - 5) : volumeStr;
            // Filtering to digits removes that minus sign when it falls within the last five
            // characters.
            string digits = new string(lastFive.Where(char.IsDigit).ToArray());
            // For example, the serial text "123456789" keeps "56789", giving 56789 * 13 + 12345 =
            // 750602.
            double random = (Math.Abs(string.IsNullOrEmpty(digits) ? 0 : double.Parse(digits, CultureInfo.InvariantCulture)) * 13) + 12345;
            DrawingSettings.Fraction(random);
            return random;
        }
        public static bool ValidateLicenseFile()
        {
            double random = ComputeSerialValue();
            if (!File.Exists(ResourceStrings.UI()))
            {
                DrawingSettings.IsEnabled(false);
                LotTools.ShowError(ResourceStrings.Ui());
                return false;
            }
            string s = File.ReadLines(ResourceStrings.UI()).FirstOrDefault() ?? ResourceStrings.C();
            // Every digit on the line is kept, not only five, so the text "ID-750602" matches the
            // value 750602.
            string lastFive = new string(s.Where(char.IsDigit).ToArray());
            double result = Math.Abs((string.IsNullOrEmpty(lastFive) ? 0 : double.Parse(lastFive, CultureInfo.InvariantCulture)) - random);
            // Both values are whole numbers, so this tolerance acts as an exact equality test on
            // doubles.
            if (result < 0.001)
            {
                DrawingSettings.IsEnabled(true);
                return true;
            }

            DrawingSettings.IsEnabled(false);
            LotTools.ShowError(ResourceStrings.UJ());
            return false;
        }
        static readonly DateTime TrialExpiryDate = new DateTime(2028, 7, 15);
        public static bool IsTrialExpired()
        {
            double days = (DateTime.Today - TrialExpiryDate.Date).TotalDays;
            // The trial counts as expired only from the day after the cutoff, and the number of
            // days past it goes into the error message.
            if (days > 0)
            {
                DrawingSettings.IsVisible(true);
                LotTools.ShowError(string.Format(ResourceStrings.Uj(), days));
                return true;
            }
            DrawingSettings.IsVisible(false);
            return false;
        }
    }
}
