/*
 * Static helpers: a lazily built SQL Server connection string, a lazily built label file path, and
 * small extension methods for numeric checks and Persian calendar dates. ConnectionString reads a
 * semicolon-separated text file near the startup folder. If the user's registry holds a Year
 * value, that value becomes the database name in place of the one in the file. Both strings are
 * cached in static fields after the first build, so later file or registry changes are not seen
 * until the setter replaces the value or the process restarts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;


namespace CydaLin
{
    /// <summary>
    /// کلاس حاوی توابع کمکی متعدد
    /// </summary>
    public static class Tools
    {
        private static string _connectionString;
        public static string ConnectionString
        {
            get
            {
                // An empty value set through the setter makes the next get rebuild the string.
                if (_connectionString == null || string.IsNullOrEmpty(_connectionString))
                {
                    string currentPath = Application.StartupPath;
                    // Drops the last 8 characters of the startup path and looks for Provider.txt
                    // in what remains; for example, a 20-character path keeps its first 12.
                    currentPath = currentPath.Remove(currentPath.Length - 8, 8) + "\\Provider.txt";
                    if (!File.Exists(currentPath))
                    {
                        // A missing file shows its path and then ends the process with exit code
                        // 0.
                        MessageBox.Show(currentPath + " مسیر فایل یافت نشد");
                        Application.Exit();
                        Environment.Exit(0);
                    }
                    var txt = File.ReadAllText(currentPath).Split(';');
                    RegistryKey rkey = null;
                    // The writable open only tests that the key exists; it is then reopened level
                    // by level for reading.
                    if (Registry.CurrentUser.OpenSubKey(@"Software\VB and VBA Program Settings\Retail\Year", true) !=
                        null)
                    {
                        rkey = Registry.CurrentUser
                            .OpenSubKey("Software")
                            .OpenSubKey("VB and VBA Program Settings")
                            .OpenSubKey("Retail")
                            .OpenSubKey("Year");
                    }

                    // A missing key or an empty Year value gives an empty string, which selects
                    // the database name from the file.
                    var year = rkey == null ? string.Empty : rkey.GetValue("Year", string.Empty).ToString();
                    // Fields are taken by position after splitting on ';': index 5 for the server,
                    // 4 for the database, 2 for the user and 3 for the password. Each loses a
                    // fixed-length prefix, so the server part is txt[5] from index 14 on. The file
                    // needs at least six fields or indexing throws.
                    _connectionString = "Server=" + txt[5].Substring(14, txt[5].Length - 14) +
                                        (year.Length > 0
                                            ? ";DataBase=" + year
                                            : ";DataBase=" + txt[4].Substring(18, txt[4].Length - 18)) +
                                        ";Uid=" + txt[2].Substring(10, txt[2].Length - 10) +
                                        ";Pwd=" + txt[3].Substring(11, txt[3].Length - 11) + "";
                }
                return _connectionString;
            }
            set { _connectionString = value; }
        }

        private static string _labelFilePath;
        public static string LabelFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_labelFilePath))
                {
                    _labelFilePath = Application.StartupPath;
                    // Drops the last 9 characters of the startup path, then appends the Program
                    // folder and the label file name.
                    _labelFilePath = _labelFilePath.Remove(_labelFilePath.Length - 9, 9);
                    _labelFilePath += "\\Program\\EvvaLorLabel.lbl";
                }

                return _labelFilePath;
            }
        }

        /// <summary>
        /// بررسی عددی بودن مقدار مورد نظر
        /// </summary>
        /// <param name="value">مقداری که تست می شود</param>
        /// <returns>اگر عددی باشد مقدار درست در غیر اینصورت مقدار غلط برمی گرداند</returns>
        public static bool IsNumeric(this object value)
        {
            // Null and DateTime are ruled out first. Boolean counts as numeric below, while byte,
            // char and unsigned types fall through to parsing their text.
            if (value == null || value is DateTime)
            {
                return false;
            }

            if (value is Int16 || value is Int32 || value is Int64 || value is Decimal || value is Single || value is Double || value is Boolean)
            {
                return true;
            }

            // Other values are tried with Double.Parse under the current culture, and any parse
            // failure returns false. For example, "12.5" is true only where '.' is the decimal
            // separator.
            try
            {
                if (value is string)
                    Double.Parse(value as string);
                else
                    Double.Parse(value.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// نام شرکت و صاحب برنامه برای نمایش در فرم راهنما
        /// </summary>
        public static string SetCompanyName()
        {
            return "شرکت نمونه";
        }

        /// <summary>
        /// گرفتن زمان جاری
        /// </summary>
        /// <returns>زمان جاری را بر می گرداند</returns>
        public static string GetTimeNow()
        {
            // The invariant short time pattern gives 24-hour "HH:mm", for example "14:05".
            return DateTime.Now.ToString("t", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// الحاقی تاریخ و زمان شمسی
        /// </summary>
        /// <param name="value">تاریخ و زمان میلادی میلادی که قرار است به شمسی تبدیل شود</param>
        /// <returns>تاریخ و زمان شمسی</returns>
        public static string ToShamsi(this DateTime value)
        {
            // Month and day are padded to two digits and the year is not; year Y, month 3, day 7
            // gives "Y/03/07".
            var pc = new PersianCalendar();
            return pc.GetYear(value) + @"/"
                   + pc.GetMonth(value).ToString().PadLeft(2, '0') + @"/"
                   + pc.GetDayOfMonth(value).ToString().PadLeft(2, '0');
        }
    }
}
