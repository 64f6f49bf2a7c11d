using System;
using CylaNor;

namespace Example
{
    /// <summary>
    /// Checks a feature out and in again: Example &lt;licence file&gt; &lt;feature&gt; &lt;version&gt;
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            License license = new License(args[0]);
            int code = license.CheckOut(args[1], args[2]);
            Console.WriteLine("CheckOut: " + code);
            Console.WriteLine(license.GetLastError());
            Console.WriteLine("Return: " + license.Return(args[1]));
            license.CheckIn(args[1]);
            license.Dispose();
        }
    }
}
