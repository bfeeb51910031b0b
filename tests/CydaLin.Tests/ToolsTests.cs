using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CydaLin.Tests
{
    /// <summary>
    /// Tools finds Provider.txt from the running program's path; inside the test host that is the
    /// host's, so ToolsTests runs this assembly as its own program to read the connection string.
    /// </summary>
    static class ConnectionStringProgram
    {
        static void Main()
        {
            Console.Write(Tools.ConnectionString);
        }
    }

    public class ToolsTests
    {
        private static string RunProgram(string home)
        {
            // The test host runs a shadow copy; the program is the one in the build folder.
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CydaLin.Tests.exe");
            var start = new ProcessStartInfo("mono", "\"" + program + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (home != null) start.EnvironmentVariables["HOME"] = home;
            using (Process run = Process.Start(start))
            {
                Assert.True(run.WaitForExit(30000));
                return run.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void ConnectionString_IsBuiltFromProviderTxt()
        {
            const string fromFile = "Server=127.0.0.1,14330;DataBase=Shop;Uid=sa;Pwd=shop";
            Assert.Equal(fromFile, RunProgram(null));

            // Mono keeps the user's registry in folders under HOME: an empty folder is a Year key
            // that holds no Year value, which leaves the file's database.
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(home, ".mono/registry/CurrentUser/software/vb and vba program settings/retail/year"));
            try
            {
                Assert.Equal(fromFile, RunProgram(home));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void IsNumeric_AcceptsNumbersBooleansAndNumericText()
        {
            Assert.True(12.IsNumeric());
            Assert.True(2.5m.IsNumeric());
            Assert.True(true.IsNumeric());
            Assert.True("-12".IsNumeric());
            Assert.False("12kg".IsNumeric());
            Assert.False(((object)null).IsNumeric());
            Assert.False(DateTime.Now.IsNumeric());
        }

        [Fact]
        public void ToShamsi_PadsMonthAndDay()
        {
            Assert.Equal("1403/01/01", new DateTime(2024, 3, 20).ToShamsi());
            Assert.Equal("1403/10/16", new DateTime(2025, 1, 5, 23, 59, 0).ToShamsi());
        }
    }
}
