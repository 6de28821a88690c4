/*
 * Reports whether the current Windows identity belongs to the built-in Administrators role.
 */
using System.Security.Principal;

namespace QuanoNix.Services
{
    /// <summary>
    /// Answers one question: is this process elevated?
    /// </summary>
    public static class Elevation
    {
        public static bool IsElevated
        {
            get
            {
                try
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    // Any failure reading the identity is answered as not elevated.
                    return false;
                }
            }
        }
    }
}
