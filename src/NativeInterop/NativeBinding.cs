/*
 * Binds the native licensing functions at run time to a library file chosen by path. Init stores
 * the path, builds a dynamic type whose P/Invoke methods copy the signatures declared on
 * FlexlmNativeMethods but import from that path, then wraps each method in a static delegate field
 * that License calls. The delegate types must match those declarations exactly, and Init must
 * succeed before any field is invoked, since the fields start null.
 */
namespace NativeInterop
{
    using System;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.InteropServices;
    using FlexlmNative;
    using System.Runtime.CompilerServices;

    internal class NativeBinding
    {
        /// <summary>
        /// Entry points shared by the whole process; License calls through these fields, and every
        /// call to Init replaces them with delegates bound to the newly built type.
        /// </summary>
        public static NewJobDelegate NewJob;
        public static FreeJobDelegate FreeJob;
        public static CheckoutDelegate Checkout;
        public static CheckinDelegate Checkin;
        public static SetAttrIntDelegate SetAttrInt;
        public static GetAttrIntDelegate GetAttrInt;
        public static SetAttrCharDelegate SetAttrChar;
        public static GetAttrCharDelegate GetAttrChar;
        public static ReturnBorrowDelegate ReturnBorrow;
        public static GetErrorStringDelegate GetErrorString;
        public static ReportErrorDelegate ReportError;
        public static GetBorrowStateDelegate GetBorrowState;
        public static FreeBorrowStateDelegate FreeBorrowState;
        /// <summary>
        /// Dynamic type built by the latest Init, from which the delegates are taken.
        /// </summary>
        private static Type dynamicType;
        /// <summary>
        /// Native library path used as the DLL name of every generated method.
        /// </summary>
        private static string libraryPath;


        [MethodImpl(MethodImplOptions.NoInlining)]
        private NativeBinding() { }

        /// <summary>
        /// Copies each public static method of originalType into a new dynamic assembly as a
        /// P/Invoke method with the same name, attributes, return type, parameter types, parameter
        /// names and implementation flags, importing from libraryPath with stdcall and ANSI
        /// strings. With baseName FlexlmDynamic the names become FlexlmDynamicAssembly,
        /// FlexlmDynamicModule in FlexlmDynamic.dll, and FlexlmDynamicType.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type CreateDynamicType(Type originalType, string baseName)
        {
            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName();
            assemblyName.Name = baseName + "Assembly";

            // A new assembly is defined on every call, so each Init adds another dynamic assembly
            // to the application domain.
            System.Reflection.Emit.AssemblyBuilder assemblyBuilder = System.Threading.Thread.GetDomain().DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndSave);
            System.Reflection.Emit.ModuleBuilder tempModule = assemblyBuilder.DefineDynamicModule(baseName + "Module", baseName + ".dll");
            System.Reflection.Emit.TypeBuilder tempClass = tempModule.DefineType(baseName + "Type", TypeAttributes.NotPublic);

            // Without FlattenHierarchy only static methods declared on originalType itself are
            // returned, which here are the extern declarations.
            System.Reflection.MethodInfo[] methods = originalType.GetMethods(BindingFlags.Static | BindingFlags.Public);
            for (int i = 0; i < methods.GetLength(0); i++)
            {
                System.Reflection.MethodInfo method = methods[i];
                System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                System.Type[] types = new System.Type[parameters.GetLength(0)];
                System.Reflection.ParameterAttributes[] attributes = new ParameterAttributes[parameters.GetLength(0)];
                for (int j = 0; j < parameters.GetLength(0); j++)
                {
                    types[j] = parameters[j].ParameterType;
                    attributes[j] = parameters[j].Attributes;
                }
                // The copied method attributes keep each method public and static; the calling
                // convention and character set are fixed here rather than taken from each
                // DllImport.
                System.Reflection.Emit.MethodBuilder methodBuilder = tempClass.DefinePInvokeMethod(
                    method.Name, libraryPath, method.Attributes,
                    method.CallingConvention,
                    method.ReturnType, types,
                    CallingConvention.StdCall,
                    CharSet.Ansi);
                for (int k = 0; k < parameters.GetLength(0); k++)
                {
                    // Parameter position 0 is the return value, so the first argument is position
                    // 1.
                    methodBuilder.DefineParameter(k + 1, attributes[k], parameters[k].Name);
                }
                // Copies the implementation flags of each declaration, such as PreserveSig, onto
                // its copy.
                methodBuilder.SetImplementationFlags(method.GetMethodImplementationFlags());
            }
            // Baking the type is what makes its methods callable through reflection.
            return tempClass.CreateType();
        }
        
        /// <summary>
        /// Dynamically populate a type with all functions within a dummy dll path
        /// </summary>
        /// <param name="dummypath">Complete path of the dummy dll</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Init(
			string dummypath
            )
        {
            // Stored first because CreateDynamicType reads this field rather than taking the path
            // as an argument.
            libraryPath = dummypath;
            dynamicType = CreateDynamicType(typeof(FlexlmNativeMethods), "FlexlmDynamic");
            if (dynamicType == null) { return false; }

            // Each delegate is bound to the static method of the same name on the dynamic type;
            // returning false at the first unset field leaves the fields before it already
            // replaced and those after it unchanged.
            NewJob = Delegate.CreateDelegate(typeof(NewJobDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.new_job))) as NativeBinding.NewJobDelegate;
            if (NativeBinding.NewJob == null) { return false; }

            FreeJob = Delegate.CreateDelegate(typeof(FreeJobDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.free_job))) as NativeBinding.FreeJobDelegate;
            if (NativeBinding.FreeJob == null) { return false; }

            Checkout = Delegate.CreateDelegate(typeof(CheckoutDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.checkout))) as NativeBinding.CheckoutDelegate;
            if (NativeBinding.Checkout == null) { return false; }

            Checkin = Delegate.CreateDelegate(typeof(CheckinDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.checkin))) as NativeBinding.CheckinDelegate;
            if (NativeBinding.Checkin == null) { return false; }

            SetAttrInt = Delegate.CreateDelegate(typeof(SetAttrIntDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.set_attr_int))) as NativeBinding.SetAttrIntDelegate;
            if (NativeBinding.SetAttrInt == null) { return false; }

            GetAttrInt = Delegate.CreateDelegate(typeof(GetAttrIntDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.get_attr_int))) as NativeBinding.GetAttrIntDelegate;
            if (NativeBinding.GetAttrInt == null) { return false; }

            SetAttrChar = Delegate.CreateDelegate(typeof(SetAttrCharDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.set_attr_char))) as NativeBinding.SetAttrCharDelegate;
            if (NativeBinding.SetAttrChar == null) { return false; }

            GetAttrChar = Delegate.CreateDelegate(typeof(GetAttrCharDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.get_attr_char))) as NativeBinding.GetAttrCharDelegate;
            if (NativeBinding.GetAttrChar == null) { return false; }

            ReturnBorrow = Delegate.CreateDelegate(typeof(ReturnBorrowDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.lc_borrow_return))) as NativeBinding.ReturnBorrowDelegate;
            if (NativeBinding.ReturnBorrow == null) { return false; }

            GetErrorString = Delegate.CreateDelegate(typeof(GetErrorStringDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.errstring))) as NativeBinding.GetErrorStringDelegate;
            if (NativeBinding.GetErrorString == null) { return false; }

            ReportError = Delegate.CreateDelegate(typeof(ReportErrorDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.perror))) as NativeBinding.ReportErrorDelegate;
            if (NativeBinding.ReportError == null) { return false; }

            GetBorrowState = Delegate.CreateDelegate(typeof(GetBorrowStateDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.get_borrow_state))) as NativeBinding.GetBorrowStateDelegate;
            if (NativeBinding.GetBorrowState == null) { return false; }

            FreeBorrowState = Delegate.CreateDelegate(typeof(FreeBorrowStateDelegate), dynamicType.GetMethod(nameof(FlexlmNativeMethods.free_borrow_state))) as NativeBinding.FreeBorrowStateDelegate;
            if (NativeBinding.FreeBorrowState == null) { return false; }

            // True only when all thirteen delegates were assigned.
            return true;
        }

        /// <summary>
        /// Each delegate type mirrors the parameter and return types of the declaration it is bound
        /// to; a mismatch makes Delegate.CreateDelegate fail for that method.
        /// </summary>
        public delegate void CheckinDelegate(IntPtr Job, string FeatureName, int keep);
        public delegate IntPtr GetBorrowStateDelegate(IntPtr Job);
        public delegate int CheckoutDelegate(IntPtr Job, string FeatureName, string FeatureVersion, int Count, int OptionFlag);
        public delegate IntPtr GetErrorStringDelegate(IntPtr Job);
        public delegate void FreeBorrowStateDelegate(IntPtr buffer);
        public delegate int GetAttrIntDelegate(IntPtr Job, int key);
        /// <summary>
        /// Unsafe because the job handle is written through a pointer; License pins its context
        /// field while this runs.
        /// </summary>
        public unsafe delegate int NewJobDelegate(IntPtr* Job, string LicPath);
        public delegate int ReturnBorrowDelegate(IntPtr Job, string FeatureName, string Display);
        public delegate IntPtr GetAttrCharDelegate(IntPtr Job, int key);
        public delegate void ReportErrorDelegate(IntPtr Job, string szErrStr);
        public delegate void SetAttrIntDelegate(IntPtr Job, int key, int value);
        public delegate int SetAttrCharDelegate(IntPtr Job, int key, IntPtr value);
        public delegate void FreeJobDelegate(IntPtr Job);
    }
}
