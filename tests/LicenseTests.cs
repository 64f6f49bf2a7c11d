/*
 * Tests that drive License against a fresh empty temp licence file and check its return codes, its
 * GetLastError text and its effects on the current user's registry and temp folder. xUnit builds a
 * new instance for each test, so each test gets its own file, which Dispose deletes afterwards.
 * Registry tests set LM_LICENSE_FILE first so they can see whether License removed it.
 * FlexlmBorrowItemTests checks that borrow dates parse month-first under a foreign culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using CylaNor;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class LicenseTests : IDisposable
    {
        // The embedded stand-in (stubs/) refuses every check-out and knows of no borrowed feature.
        private const int NotLicensed = -3;
        private const int FeatureNotBorrowed = -100;

        private readonly string _licenseFile = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_licenseFile);
        }

        [Fact]
        public void CheckOutIsRefusedWithReasonAndNoTraceLine()
        {
            using (var license = new License(_licenseFile))
            {
                // The refusal message must name both the feature and the licence file, and must
                // not carry the raw job trace line.
                Assert.Equal(NotLicensed, license.CheckOut("demo", "1.0"));
                string error = license.GetLastError();
                Assert.Contains("demo", error);
                Assert.Contains(_licenseFile, error);
                Assert.DoesNotContain("process->RAW_JOB:", error);
            }
        }

        [Fact]
        public void WithoutSessionGetLastErrorIsEmptyAndCheckInDoesNothing()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\FLEXlm License Manager"))
            {
                key.SetValue("LM_LICENSE_FILE", "elsewhere.lic");
                using (var license = new License(_licenseFile))
                {
                    // Before any check-out, GetLastError returns an empty string.
                    Assert.Equal("", license.GetLastError());
                    license.CheckIn("demo");
                    // CheckIn opened no session, so the registry value was not removed.
                    Assert.Equal("elsewhere.lic", key.GetValue("LM_LICENSE_FILE"));
                    Assert.Equal("", license.GetLastError());
                }
                // Passing false keeps the cleanup from throwing if the value is already gone.
                key.DeleteValue("LM_LICENSE_FILE", false);
            }
        }

        [Fact]
        public void CheckInAfterRefusalKeepsRefusalWithoutFeatureRemoveLine()
        {
            using (var license = new License(_licenseFile))
            {
                license.CheckOut("demo", "1.0");
                license.CheckIn("demo");
                string error = license.GetLastError();
                Assert.Contains("not licensed", error);
                // CheckIn of a feature that was never granted leaves the earlier refusal as the
                // last error and adds no feature-remove report.
                Assert.DoesNotContain("FEATURE_REMOVE", error);
            }
        }

        [Fact]
        public void ReturnGivesNotBorrowed()
        {
            using (var license = new License(_licenseFile))
            {
                Assert.Equal(FeatureNotBorrowed, license.Return("demo"));
            }
        }

        [Fact]
        public void InitializeRemovesRegistryOverride()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\FLEXlm License Manager"))
            {
                key.SetValue("LM_LICENSE_FILE", "elsewhere.lic");
                using (var license = new License(_licenseFile))
                {
                    // Initialize returns 0 here, and the assertion after the using block shows it
                    // deleted LM_LICENSE_FILE from the key.
                    Assert.Equal(0, license.Initialize());
                }
                Assert.Null(key.GetValue("LM_LICENSE_FILE"));
            }
        }

        [Fact]
        public void ForcedInitializeAndDisposeEndTheSession()
        {
            var license = new License(_licenseFile);
            license.CheckOut("demo", "1.0");
            Assert.NotEqual("", license.GetLastError());
            // Passing true restarts the session even though one is open, and that clears the
            // refusal message kept from the check-out.
            Assert.Equal(0, license.Initialize(true));
            Assert.Equal("", license.GetLastError());

            license.CheckOut("demo", "1.0");
            // Dispose also ends the session, and the second Dispose call shows that disposing
            // twice does not throw.
            license.Dispose();
            Assert.Equal("", license.GetLastError());
            license.Dispose();
        }

        [Fact]
        public void ConstructorExtractsNativeLibraryNamedByItsHash()
        {
            byte[] bytes;
            using (Stream stream = typeof(License).Assembly.GetManifestResourceStream("License40.x64.dummy.dll"))
            {
                bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
            }
            string hash;
            using (SHA1 sha1 = SHA1.Create())
            {
                // BitConverter gives upper-case hex pairs joined by dashes, such as "0A-1B", and
                // removing the dashes leaves 40 characters for the 20-byte SHA-1.
                hash = BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "");
            }
            string path = Path.Combine(Path.GetTempPath(), hash + ".dll");
            // Deleting first means the file compared below must have been written by this
            // constructor call.
            File.Delete(path);

            new License(_licenseFile).Dispose();

            Assert.Equal(bytes, File.ReadAllBytes(path));
        }
    }

    public class FlexlmBorrowItemTests
    {
        [Fact]
        public void DatesParseAsEnUsWhateverTheCulture()
        {
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Dates are read as month/day/year, so "03/05/2025" is 5 March, not the 3 May a
                // day-first reading gives.
                var item = new FlexlmBorrowItem("demo", "03/05/2025", "12/31/2025");
                Assert.Equal(new DateTime(2025, 3, 5), item.Checkout);
                Assert.Equal(new DateTime(2025, 12, 31), item.Expire);
                Assert.Throws<FormatException>(() => new FlexlmBorrowItem("demo", "03/05/2025", "not a date"));
            }
            finally
            {
                // Restores the thread's culture so later tests on this thread are not affected.
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }
    }
}
