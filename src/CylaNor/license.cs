using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ResourceExtraction;
using NativeInterop;
using System.Runtime.CompilerServices;

/// <summary>    
/// Simple wrapper for Flexlm
/// </summary>
namespace CylaNor
{
    /// <summary>    
    /// FLEXLM attribute keys
    /// </summary>
    internal enum Flexlm
    {
        /// <summary>
        /// Attribute keys passed unchanged to the native get/set attribute calls. The numbers must
        /// match the keys the native library expects.
        /// </summary>
        LM_A_BORROW_BLOB_QUERY_CONTENTS = 71,
        LM_A_BORROW_STATE_BLOB = 78,
        LM_A_BORROW_EXPIRATION_NOW = 93
    }

    /// <summary>    
    /// Borrowed feature, holds feature name, its checkout date and its expire date.
    /// </summary>
    public class FlexlmBorrowItem
    {
        /// <summary>    
        /// Checkout date
        /// </summary>
        private DateTime _Checkout;

        /// <summary>    
        /// Expire date
        /// </summary>
        private DateTime _Expire;

        /// <summary>    
        /// Feature name
        /// </summary>
        private string _Feature;

        /// <summary>    
        /// Constructor of the class
        /// </summary>
        /// <param name="feature">Feature name</param>
        /// <param name="checkoutDate">Checkout date in string format</param>
        /// <param name="expireDate">Expire date in string format</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FlexlmBorrowItem(string feature, string checkoutDate, string expireDate)
        {
            _Feature = feature;
            // Both dates are parsed with a fixed en-US culture, so the user's regional settings do
            // not change the result. A date string that does not parse throws FormatException out
            // of the constructor.
            var culture = new System.Globalization.CultureInfo("en-US");
            _Checkout = DateTime.Parse(checkoutDate, culture);
            _Expire = DateTime.Parse(expireDate, culture);
        }

        /// <summary>    
        /// Checkout date read only property
        /// </summary>
        public DateTime Checkout
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Checkout; }
        }

        /// <summary>    
        /// Expire date read only property
        /// </summary>
        public DateTime Expire
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Expire; }
        }

        /// <summary>    
        /// Feature name read only property
        /// </summary>
        public string Feature
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Feature; }
        }
    }

    /// <summary>    
    /// License class, the core of the library. 
    /// </summary>
    public class License : IDisposable
    {
        /// <summary>    
        /// FLEXLM context object pointer
        /// </summary>
        IntPtr _Context;

        /// <summary>    
        /// License file path
        /// </summary>
        string _LicenseFile;

        /// <summary>    
        /// Machine name
        /// </summary>
        string _MachineName;

        /// <summary>    
        /// Path of the extracted native library
        /// </summary>
        string _DummyFilePath;

        /// <summary>    
        /// Constructor of the class
        /// </summary>
        /// <param name="licenseFile">License file path</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public License(
            string licenseFile
            )
        {
            _Context = IntPtr.Zero;
            _LicenseFile = string.Empty;
            _MachineName = string.Empty;
            _DummyFilePath = string.Empty;

            _LicenseFile = licenseFile;
            _MachineName = Environment.MachineName;

            string resourceName = string.Empty;
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. This picks the embedded
            // native library that matches the bitness of the running process, because a library of
            // the other bitness cannot be loaded.
            if (IntPtr.Size == 8)
            {
                resourceName = "License40.x64.dummy.dll";
            }
            else
            {
                resourceName = "License40.x86.dummy.dll";
            }
            // NativeBinding.Init is reached only when extraction succeeds. Otherwise the
            // NativeBinding delegates stay unset, and every later native call depends on them.
            if (EmbeddedLibraryExtractor.Extract(resourceName, out _DummyFilePath))
            {
                NativeBinding.Init(_DummyFilePath);
            }
        }

        /// <summary>    
        /// Check in an license, it will throw an exception in case of error.
        /// </summary>
        /// <param name="feature">Name of the feature to check in.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckIn(string feature)
        {
            // With no session there is nothing to check in, so the call is skipped. Unlike the
            // other operations, this one never creates a session.
            if (_Context != IntPtr.Zero)
            {
                NativeBinding.Checkin(_Context, feature, 0);
            }
        }

        /// <summary>    
        /// Check out an license, leave it for later use. The feature will be required.
        /// </summary>
        /// <param name="feature">Feature name</param>
        /// <param name="version">Product version</param>
        /// <returns>
        ///  0: success
        /// -1: There is a required existing version of this checkout object.Call lc_remove() to delete
        /// -2: Invalid checkout request.Check the feature being requested.
        /// -3: You’re not licensed to run the requested product
        /// -4: This app is already at the limit of number of copies allowed to run.
        /// -8: Tsclient connection failure warning
        /// -9: Feature license file server is down.
        /// -10:License server busy.
        /// -13:All licenses are reserved for others
        /// -14:Feature has expired
        /// -18:Can’t read the data from the license file
        /// -21:Cannot connect to license server(system error)
        /// -28:Cannot find SERVER line in license file(attribute LM_A_LICENSE_DEFAULTS not defined)
        /// -29:Cannot read data from license file
        /// -35:No more licenses available
        /// -38:connection to vendor is down
        /// -43:Feature not seed(pin failure)
        /// -44:Missing SERVER or FEATURE line(no password available)
        /// -51:Client/server version mismatch
        /// -87:License file cannot be found
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckOut(string feature, string version)
        {
            int result = 0;
            // The session is created on first use. A nonzero code from creating it is returned as
            // the checkout result.
            result = Initialize();
            if(result != 0)
            {
                return result;
            }
            // Before every checkout, the borrow state blob and borrow contents query attributes
            // are read and then set to 0. The values read are not used.
            NativeBinding.GetAttrInt(_Context,
                (int)Flexlm.LM_A_BORROW_STATE_BLOB);
            NativeBinding.SetAttrInt(_Context,
                (int)Flexlm.LM_A_BORROW_STATE_BLOB, (int)0);
            NativeBinding.GetAttrInt(_Context,
                (int)Flexlm.LM_A_BORROW_BLOB_QUERY_CONTENTS);
            NativeBinding.SetAttrInt(_Context,
                (int)Flexlm.LM_A_BORROW_BLOB_QUERY_CONTENTS, (int)0);
            // Requests a count of one license with option flag 0. The native return code is passed
            // through unchanged.
            result = NativeBinding.Checkout(_Context, feature, version, 1, 0);
            return result;
        }

        /// <summary>    
        /// Clear the borrow expiration time.
        /// </summary>
        /// <returns>
        /// 0 if success
        /// Else, flexlm return code.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ClearBorrowExpiration()
        {
            int result = 0;
            result = Initialize();
            if (result != 0)
            {
                return result;
            }
            // Sends an empty timestamp for the borrow expiration attribute, where
            // SetBorrowExpiration sends a date.
            string timeStamp = "";
            // The unmanaged ANSI copy is freed right after the call, so the native side must not
            // keep this pointer.
            IntPtr iptr = Marshal.StringToHGlobalAnsi(timeStamp);
            result = NativeBinding.SetAttrChar(_Context,
                (int)Flexlm.LM_A_BORROW_EXPIRATION_NOW, iptr);
            Marshal.FreeHGlobal(iptr);
            return result;
        }

        /// <summary>    
        /// Dispose the object
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose do nothing and lets Initialize create a
            // fresh session later.
            if (_Context != IntPtr.Zero)
            {
                NativeBinding.FreeJob(_Context);
                _Context = IntPtr.Zero;
            }
        }


        /// <summary>    
        /// Get the last error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLastError()
        {
            string error = string.Empty;
            // Without a session the result is an empty string.
            if (_Context != IntPtr.Zero)
            {
                try
                {
                    IntPtr lastError = NativeBinding.GetErrorString(_Context);
                    if (lastError != IntPtr.Zero)
                    {
                        string strError = Marshal.PtrToStringAnsi(lastError);
                        // The native text is split into lines. Lines starting with FEATURE_REMOVE
                        // or process->RAW_JOB: are dropped, compared case-insensitively, and the
                        // rest are joined with Environment.NewLine.
                        string[] issues = strError.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string issue in issues)
                        {
                            if (!issue.StartsWith("FEATURE_REMOVE", StringComparison.OrdinalIgnoreCase)
                                && !issue.StartsWith("process->RAW_JOB:", StringComparison.OrdinalIgnoreCase)
                                )
                            {
                                if (!string.IsNullOrEmpty(error))
                                {
                                    error += Environment.NewLine;
                                }
                                error += issue;
                            }
                        }
                    }
                    else
                    {
                        error = "Unkown Error";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading the native error text becomes the returned
                    // message and does not propagate.
                    error = ex.Message;
                }
            }
            return error;
        }

        /// <summary>    
        /// Get the list of checked out features.
        /// </summary>
        /// <param name="status">List of checked out features</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetStatus(out List<FlexlmBorrowItem> status)
        {
            status = new List<FlexlmBorrowItem>();
            // The text is copied into a managed string before FreeBorrowState releases the native
            // buffer. Swapping these two steps would read released memory.
            IntPtr iptr = NativeBinding.GetBorrowState(_Context);
            string str = Marshal.PtrToStringAnsi(iptr);
            NativeBinding.FreeBorrowState(iptr);
            // Always returns true. Empty borrow state gives an empty list.
            if (str.Length > 0)
            {
                string[] lines = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    foreach (string line in lines)
                    {
                        // Each line holds pipe-separated fields: 0 is the feature name, 2 the
                        // checkout date and 3 the expiry date. Empty fields are removed before
                        // indexing, and lines with fewer than four fields are skipped.
                        string[] parts = line.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4)
                        {
                            status.Add(new FlexlmBorrowItem(parts[0], parts[2], parts[3]));
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>    
        /// Inicialize the flexlm pool if it is not inicialized.
        /// </summary>
        /// <precondition>
        /// This function should be called only if it's completely necessary. 
        /// If somewhere a pool was not inicialized yet, it will rest on the pool.
        /// Call Initialize(true) to force a disposal of any pool if it was created yet.
        /// </precondition>
        /// <returns>
        /// 0 if success
        /// Else, flexlm return code. The pool resource was not inicialized.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Initialize()
        {
            int result = 0;
            // The session is created only once. Later calls return 0 without any native call.
            if (_Context == IntPtr.Zero)
            {
                // The registry override is removed before new_job runs, so the session is created
                // with the license path given to this object.
                RemoveRegistryValue();
                unsafe
                {
                    // fixed pins the field so native new_job can write the new handle straight
                    // into _Context.
                    fixed (System.IntPtr* intPtr = &_Context)
                    {
                        result = NativeBinding.NewJob(intPtr, _LicenseFile);
                    }
                }
                if (result != 0)
                {
                    return result;
                }
            }
            return result;
        }

        /// <summary>    
        /// Inicialize the flexlm pool if it is not inicialized. 
        /// </summary>
        /// <param name="force">Flag to force a new initialization.</param>
        /// <precondition>
        /// Call Initialize(true) to force a disposal of any pool if it was created yet.
        /// </precondition>
        /// <returns>
        /// 0 if success
        /// Else, flexlm return code. The pool resource was not inicialized.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Initialize(bool force)
        {
            // An existing session is freed and cleared, then Initialize creates a fresh one. With
            // no session, this does the same as Initialize().
            if (_Context != IntPtr.Zero)
            {
                RemoveRegistryValue();
                NativeBinding.FreeJob(_Context);
                _Context = IntPtr.Zero;
            }
            return Initialize();
        }

        /// <summary>    
        /// Remove the LM_LICENSE_FILE value of the FLEXlm registry key, which overrides the license file of this library.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveRegistryValue()
        {
            Microsoft.Win32.RegistryKey key = null;
            try
            {
                // OpenSubKey returns null when the key is missing, and DeleteValue then throws.
                // The empty catch swallows that, a missing value and access errors alike.
                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\FLEXlm License Manager", true);
                key.DeleteValue("LM_LICENSE_FILE");
            }
            catch { }
        }


        /// <summary>    
        /// Return a borrowed feature.
        /// </summary>
        /// <param name="feature">Name of the feature to be returned.</param>
        /// <returns>
        /// 0: success
        /// <0: Error retrieving or building the request
        /// >0: copy exists on server, return FALSE
        /// LM_MORE_RETURNS_NEEDED: Call lc_checkin() again to return the next feature
        /// LM_FEATURE_NOT_BORROWED: The feature specified in lc_borrow_return() was not in the borrow list
        /// LM_NONBORROWABLE_OP: A floating version (BORROW = n) operation was requested
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Return(string feature)
        {
            int result = 0;
            result = Initialize();
            if (result != 0)
            {
                return result;
            }
            // The machine name is passed as the display argument of the borrow return.
            result = NativeBinding.ReturnBorrow(_Context, feature, _MachineName);
            return result;
        }

        /// <summary>    
        /// Set the borrow expiration time for a feature. To be called before checkout. 
        /// </summary>
        /// <param name="feature">Feature to set borrowed expiration date.</param>
        /// <param name="until">Borrowed expiration date.</param>
        /// <returns>
        /// 0 if success
        /// Else, LM_INTERNAL_FAILURE: The licensing process could not initialize correctly.Retrieve the failure code and test using the procedures described in Isolating and Testing Errors.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int SetBorrowExpiration(string feature, DateTime until)
        {
            int result = 0;
            result = Initialize();
            if (result != 0)
            {
                return result;
            }
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
            // For example, 5 March 2025 becomes "05-Mar-2025". The en-US culture keeps the month
            // abbreviation in English.
            string timeStamp = until.ToString("dd-MMM-yyyy", culture);
            IntPtr iptr = Marshal.StringToHGlobalAnsi(timeStamp);
            result = NativeBinding.SetAttrChar(_Context,
                (int)Flexlm.LM_A_BORROW_EXPIRATION_NOW, iptr);
            Marshal.FreeHGlobal(iptr);
            return result;
        }
    }
}
