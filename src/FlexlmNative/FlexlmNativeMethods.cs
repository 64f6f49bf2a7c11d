/*
 * Declares the native entry points for creating and freeing a job, feature checkout and checkin,
 * integer and string attributes, borrow return, error text and borrow-state retrieval.
 * NativeBinding reads these public static declarations by reflection and copies each signature,
 * with its parameter names and flags, onto a method bound to the library path given to its Init,
 * so these declarations must stay in step with its delegate types and nameof lookups.
 */
using System;
using System.Runtime.InteropServices;

namespace FlexlmNative
{
    internal class FlexlmNativeMethods
    {
        /// <summary>
        /// new_job writes the created job handle through the pointer; License passes the address of
        /// its context field, pinned with fixed.
        /// </summary>
        [DllImport("dummy.dll")]
        public static extern unsafe int new_job(IntPtr* Job, string LicPath);

        [DllImport("dummy.dll")]
        public static extern void free_job(IntPtr Job);

        [DllImport("dummy.dll")]
        public static extern int checkout(IntPtr Job, string FeatureName, string FeatureVersion, int Count, int OptionFlag);

        [DllImport("dummy.dll")]
        public static extern void checkin(IntPtr Job, string FeatureName, int keep);

        [DllImport("dummy.dll")]
        public static extern void set_attr_int(IntPtr Job, int key, int value);

        [DllImport("dummy.dll")]
        public static extern int get_attr_int(IntPtr Job, int key);

        [DllImport("dummy.dll")]
        public static extern int set_attr_char(IntPtr Job, int key, IntPtr value);

        [DllImport("dummy.dll")]
        public static extern IntPtr get_attr_char(IntPtr Job, int key);

        [DllImport("dummy.dll")]
        public static extern int lc_borrow_return(IntPtr Job, string FeatureName, string Display);

        [DllImport("dummy.dll")]
        public static extern IntPtr errstring(IntPtr Job);

        [DllImport("dummy.dll")]
        public static extern void perror(IntPtr Job, string szErrStr);

        [DllImport("dummy.dll")]
        public static extern IntPtr get_borrow_state(IntPtr Job);

        [DllImport("dummy.dll")]
        public static extern void free_borrow_state(IntPtr buffer);
    }
}
